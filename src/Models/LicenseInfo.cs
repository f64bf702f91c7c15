namespace Licensing.Models
{
    /// <summary>
    /// 许可证信息
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// 产品ID
        /// </summary>
        public string ProductId { get; set; } = string.Empty;
        
        /// <summary>
        /// 许可证类型
        /// </summary>
        public LicenseType LicenseType { get; set; }
        
        /// <summary>
        /// 设备ID（用于硬件绑定）
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        
        /// <summary>
        /// 授权密钥
        /// </summary>
        public string LicenseKey { get; set; } = string.Empty;
        
        /// <summary>
        /// 最大设备数量
        /// </summary>
        public int MaxDevices { get; set; }
        
        /// <summary>
        /// 过期时间（null为永久有效）
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
        
        /// <summary>
        /// 签发时间
        /// </summary>
        public DateTime IssuedDate { get; set; }
    }
}
