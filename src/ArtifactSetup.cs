/*
 * Holds fixed installation constants and the contracts for reading installation bootstrap data and
 * verifying a file.
 */
namespace Selnevan.Bridge
{
    internal static class InstalledFiles
    {
        internal const string PackageSet="BridgePackageSet.v1";
    }

    internal static class LocalInitializePins
    {
        /// <summary>
        /// Both pins are const, so every referencing assembly compiles the literal in, and changing
        /// them means rebuilding each user.
        /// </summary>
        internal const string ReleaseKeyId="988f73712ab6d94897685ca06193958104e169a51093dfbb898f03c4f471c900";
        internal const string ReleaseModulusBase64="1HCuCRlRbCBkAGGRlGrH/2S/9J+duj4+ywyHobVaGsNrjkNmaGFyeirlqQ7SEzkjDFdAISO00FF1G6BGTDaZwxuYKrwtKQcWZsLidm+idUw0cDP8Qy5eAPj9ThdJGjYLKRDnKTyaKL7G3bWewXLbVLwyEJWy2F+yonMrVGlR5wtZeR9kstSDIc+rXFTJWHN6fiogIROaEvNOm8NVY7Tv4WgCHwU9Po/3d+R6Vz7aYuTXkJLgCRFPwi0RNyUwHlyTe4+WPxCxlDgUQLZHVgJCO8fRKzo5f86V2eeM/PhFMXROASIbOCH39NYyPGgBuxOQO30+nUfnrVTD3xme5TPkcw==";
    }

    internal interface IInstallationBootstrapRoot
    {
        InstallationBootstrap ReadBootstrap();
        string SignatureCustodyProof();
        byte[] ReadPackageSet();
    }
    internal interface ITrust
    {
        /// <summary>
        /// Verify returns nothing, so a refusal can only be reported by throwing.
        /// </summary>
        void Verify(string file);
    }
}
