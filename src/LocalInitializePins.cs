/*
 * Holds two compile-time string constants that pair a key identifier with Base64 text.
 */
namespace Selnevan.Bridge;

internal static class LocalInitializePins
{
    internal const string ReleaseKeyId = "988f73712ab6d94897685ca06193958104e169a51093dfbb898f03c4f471c900";
    /// <summary>
    /// The adjacent literals joined with + still form one constant folded at compile time, so
    /// splitting it across lines changes nothing.
    /// </summary>
    internal const string ReleaseModulusBase64 =
        "1HCuCRlRbCBkAGGRlGrH/2S/9J+duj4+ywyHobVaGsNrjkNmaGFyeirlqQ7SEzkjDFdAISO00FF1G6BGTDaZwxuYK" +
        "rwtKQcWZsLidm+idUw0cDP8Qy5eAPj9ThdJGjYLKRDnKTyaKL7G3bWewXLbVLwyEJWy2F+yonMrVGlR5wtZeR9ks" +
        "tSDIc+rXFTJWHN6fiogIROaEvNOm8NVY7Tv4WgCHwU9Po/3d+R6Vz7aYuTXkJLgCRFPwi0RNyUwHlyTe4+WPxCxl" +
        "DgUQLZHVgJCO8fRKzo5f86V2eeM/PhFMXROASIbOCH39NYyPGgBuxOQO30+nUfnrVTD3xme5TPkcw==";
}
