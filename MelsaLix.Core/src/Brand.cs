namespace MelsaLix.Core;

/// <summary>
/// The program's name, version, folders and sites.
/// </summary>
public static class Brand
{
    /// <summary>Version of this build, e.g. "0.1.0".</summary>
    public static string Version { get; } = typeof(Brand).Assembly.GetName().Version!.ToString(3);

    /// <summary>The folder of the program itself; core\ and MELSALIX.log lie beside it.</summary>
    public static string AppDirectory { get; } = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>The program's saved state: data\ beside the program.</summary>
    public static string DataDirectory => Path.Combine(AppDirectory, "data");

    /// <summary>
    /// The account site and its mirrors, asked in order. The product's real addresses are not in
    /// this source; <c>--site</c> points the program at another.
    /// </summary>
    public static IReadOnlyList<Uri> SiteHosts { get; } = [new("https://melsalix.example/")];
}
