// Stand-in for Squirrel.Windows' UpdateManager, which is not served, and no update server can be
// had: it checks nothing and reports that there is no update.
using System;
using System.Threading.Tasks;

namespace Squirrel
{
    /// <summary>A release that was installed by an update.</summary>
    public sealed class ReleaseEntry
    {
        public string Version { get; set; }
    }

    public sealed class UpdateManager : IDisposable
    {
        public UpdateManager(string urlOrPath)
        {
            UrlOrPath = urlOrPath;
        }

        public string UrlOrPath { get; }

        /// <summary>Installs the newest release; null when there is none, which is always the case here.</summary>
        public Task<ReleaseEntry> UpdateApp()
        {
            return Task.FromResult<ReleaseEntry>(null);
        }

        public void Dispose()
        {
        }
    }
}
