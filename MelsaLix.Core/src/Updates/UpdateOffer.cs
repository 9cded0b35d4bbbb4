/*
 * Pairs a signature-checked manifest with its resolved archive URI.
 */
using System;

namespace MelsaLix.Core.Updates
{
    public sealed record UpdateOffer(UpdateManifest Manifest, Uri ArchiveUri)
    {
        public System.Version Version => Manifest.ParsedVersion;
    }
}
