/*
 * Maps raw status strings to a flag and to Korean display labels. Blank input gets a fallback
 * value instead of an exception.
 */
namespace TelteVan.App.Utils
{
    public static class ConvertUtils
    {
        public static bool IsConnection(string connectionType)
        {
            if (string.IsNullOrWhiteSpace(connectionType)) return false;
            // Only the exact, case-sensitive value "connected" counts. No trimming or lowercasing
            // is done, so "Connected" gives false.
            return connectionType == "connected";
        }

        public static string ToServiceType(string serviceType)
        {
            if (string.IsNullOrWhiteSpace(serviceType)) return "이용중 서비스 없음";
            // Input is trimmed and lowercased first, so " Static " matches "static". Unknown
            // values get the same no-service label as blank input.
            switch (serviceType.Trim().ToLowerInvariant())
            {
                case "static": return "고정 IP";
                case "dynamic": return "유동 IP";
                default: return "이용중 서비스 없음";
            }
        }

        public static string ToPayType(string payType)
        {
            // Unknown or blank pay types give an empty string rather than a label.
            if (string.IsNullOrWhiteSpace(payType)) return string.Empty;
            switch (payType.Trim().ToLowerInvariant())
            {
                case "billing": return "정기 결제";
                case "normal": return "일반 결제";
                default: return string.Empty;
            }
        }
    }
}
