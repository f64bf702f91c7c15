/*
 * Holds the product settings the licensing code reads, with defaults for trial length, expiry
 * warning window, license file name and salt, and offers two checks of them: IsValid gives a
 * single yes or no, while GetValidationErrors collects one message per failed rule. The checks
 * share the four required-string rules, but only GetValidationErrors also rejects a negative
 * TrialDays, so IsValid can return true while the error list is not empty.
 */
namespace Licensing.Models
{
    /// <summary>
    /// 授权系统配置
    /// </summary>
    public class LicenseConfiguration
    {
        /// <summary>
        /// 产品ID - 唯一标识产品
        /// </summary>
        public string ProductId { get; set; } = string.Empty;
        
        /// <summary>
        /// 产品名称 - 用于显示
        /// </summary>
        public string ProductName { get; set; } = string.Empty;
        
        /// <summary>
        /// 产品版本
        /// </summary>
        public string Version { get; set; } = "1.0";
        
        /// <summary>
        /// 公司名称
        /// </summary>
        public string CompanyName { get; set; } = string.Empty;
        
        /// <summary>
        /// 试用期天数
        /// </summary>
        public int TrialDays { get; set; } = 30;
        
        /// <summary>
        /// 购买链接
        /// </summary>
        public string PurchaseUrl { get; set; } = string.Empty;
        
        /// <summary>
        /// 技术支持邮箱
        /// </summary>
        public string SupportEmail { get; set; } = string.Empty;
        
        /// <summary>
        /// 公钥 - 用于验证许可证签名
        /// </summary>
        public string PublicKey { get; set; } = string.Empty;
        
        /// <summary>
        /// 是否允许试用
        /// </summary>
        public bool AllowTrial { get; set; } = true;

        /// <summary>
        /// 许可证过期警告提前天数
        /// </summary>
        public int ExpirationWarningDays { get; set; } = 7;

        /// <summary>
        /// 许可证文件名
        /// </summary>
        public string LicenseFileName { get; set; } = ".license.lic";

        /// <summary>
        /// 许可证加密盐值
        /// </summary>
        public string EncryptionSalt { get; set; } = "DefaultSalt";

        /// <summary>
        /// 配置验证
        /// </summary>
        public bool IsValid()
        {
            // All four strings must be non-null and non-empty; a whitespace-only value such as " "
            // still passes, because IsNullOrEmpty does not trim.
            return !string.IsNullOrEmpty(ProductId) &&
                   !string.IsNullOrEmpty(ProductName) &&
                   !string.IsNullOrEmpty(PublicKey) &&
                   !string.IsNullOrEmpty(EncryptionSalt);
        }
        
        /// <summary>
        /// 获取验证错误信息
        /// </summary>
        public List<string> GetValidationErrors()
        {
            // Rules run in a fixed order, so messages appear as ProductId, ProductName, PublicKey,
            // EncryptionSalt, then TrialDays; a fully valid configuration returns an empty list,
            // never null.
            var errors = new List<string>();
            
            if (string.IsNullOrEmpty(ProductId))
                errors.Add("ProductId is required");
                
            if (string.IsNullOrEmpty(ProductName))
                errors.Add("ProductName is required");
                
            if (string.IsNullOrEmpty(PublicKey))
                errors.Add("PublicKey is required");
                
            if (string.IsNullOrEmpty(EncryptionSalt))
                errors.Add("EncryptionSalt is required");

            // Zero is accepted; only values below zero add a message.
            if (TrialDays < 0)
                errors.Add("TrialDays cannot be negative");

            return errors;
        }
    }
}
