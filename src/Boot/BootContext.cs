using YooAsset;

namespace AOT.Boot
{
    /// <summary>
    /// What the boot assembly hands to <c>HotUpdate.Entry.Start</c>: versions, endpoints, the opened
    /// asset package and the boot notice. The scripts write back the resolved endpoints and the
    /// main UI's outcome.
    /// </summary>
    public sealed class BootContext
    {
        public string AppVersion;
        public string ResVersion;
        public string CdnRoot;
        public string HttpBase;
        public string WsUrlTemplate;
        public ResourcePackage Package;
        public string UiTheme;
        public string Notice;
        public string MainUiError;
        public bool MainUiReady;
    }
}
