namespace Licensing.Models
{
    /// <summary>
    /// 许可证类型
    /// </summary>
    public enum LicenseType
    {
        Trial,
        Pro
    }
}
