using System.Collections.Generic;

namespace BelriLia.Sdk
{
    /// <summary>
    /// The text table of <see cref="ErrorText"/>: one value per
    /// <c>LanguageCodes</c> entry, in that order (zh-CN, en, …); a missing
    /// tail falls back to the first value.
    /// </summary>
    public static partial class ErrorText
    {
        static ErrorText()
        {
            Texts = new Dictionary<string, string[]>
            {
                { "err.network_error", new[] { "网络连接失败，请检查网络后重试", "Network connection failed. Check your network and try again." } },
                { "err.network_error_with_host", new[] { "无法连接服务器 {0}，请检查网络后重试", "Cannot reach the server {0}. Check your network and try again." } },
                { "err.invalid_parameters", new[] { "请求参数有误", "Invalid request parameters." } },
                { "err.unauthorized", new[] { "登录已失效或无权访问，请重新登录", "Your session has expired or access is denied. Please sign in again." } },
                { "err.user_not_found", new[] { "用户不存在", "User not found." } },
                { "err.send_code_rate_limited", new[] { "操作过于频繁，请稍后再试", "Too many requests. Please try again later." } },
                { "err.upload_cancelled", new[] { "上传已取消", "Upload cancelled." } },
                { "upload.missing_file", new[] { "要上传的文件不存在或为空", "The file to upload is missing or empty." } },
                { "upload.no_logs", new[] { "没有可上传的日志", "There are no logs to upload." } },
                { "err.microsoft_store_elevated", new[] { "微软商店内购不支持以管理员身份运行，请以普通用户身份重新打开应用", "Microsoft Store purchases don't work when the app runs as administrator. Reopen the app as a normal user." } },
                { "err.microsoft_store_unavailable", new[] { "当前环境无法使用微软商店内购，请使用 Microsoft Store 安装的版本", "Microsoft Store purchases are not available here. Use the version installed from the Microsoft Store." } },
                { "err.microsoft_store_dependency_missing", new[] { "当前系统缺少微软商店组件（需要 Windows 10 1809 及以上）", "This system lacks the Microsoft Store components (Windows 10 1809 or later is required)." } },
                { "err.microsoft_store_purchase_failed", new[] { "微软商店购买失败，请稍后重试", "The Microsoft Store purchase failed. Please try again later." } },
                { "message.content_required", new[] { "请输入留言内容", "Please enter a message." } },
                { "err.invalid_message_content", new[] { "留言内容不能超过 200 个字符", "The message cannot be longer than 200 characters." } },
                { "message.image_limit", new[] { "最多只能添加 3 张图片", "You can attach at most 3 images." } },
                { "message.image_rejected", new[] { "图片格式不支持或超过 5 MB（支持 JPEG、PNG、WebP）", "Unsupported image or larger than 5 MB (JPEG, PNG and WebP are supported)." } },
                { "err.message_images_too_large", new[] { "图片总大小不能超过 15 MB", "The images together cannot be larger than 15 MB." } }
            };
        }
    }
}
