using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CloudStation
{
    /// <summary>
    /// Every failure is reported as false or an empty pair rather than thrown, so callers cannot
    /// tell a missing key from a read error.
    /// </summary>
    public static class CredentialManager
    {
        private const string RegistryPath = @"Software\Welnozo\CloudStation";
        private const string UsernameKey = "AdminUsername";
        private const string PasswordKey = "AdminPassword";

        // Lưu username và password vào Windows Registry (HKEY_CURRENT_USER)
        public static bool SaveCredentials(string username, string password)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        // Password được mã hoá bằng DPAPI, chỉ user hiện tại giải mã được
                        key.SetValue(UsernameKey, username);
                        // The username is written before Protect runs, so if Protect throws, the
                        // new username is kept next to the old password value.
                        key.SetValue(PasswordKey, ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Đọc username và password từ Windows Registry
        public static (string username, string password) GetCredentials()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        string username = key.GetValue(UsernameKey) as string ?? string.Empty;
                        // Password cũ lưu dạng text vẫn đọc được
                        object? stored = key.GetValue(PasswordKey);
                        // Unprotect only succeeds for the Windows user that saved the bytes; if it
                        // throws, the catch returns an empty pair and the username is dropped as
                        // well.
                        string password = stored is byte[] data ? Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser)) : stored as string ?? string.Empty;
                        return (username, password);
                    }
                }
                return (string.Empty, string.Empty);
            }
            catch (Exception)
            {
                return (string.Empty, string.Empty);
            }
        }

        // Kiểm tra xem username và password có khớp với giá trị trong Registry không
        public static bool ValidateCredentials(string username, string password)
        {
            var (storedUsername, storedPassword) = GetCredentials();

            // Nếu chưa có credentials nào được lưu, cho phép bất kỳ username/password nào
            if (string.IsNullOrEmpty(storedUsername) && string.IsNullOrEmpty(storedPassword))
            {
                return true; // Cho phép khi chưa có credentials nào được lưu
            }

            // Both values are compared ordinally and case-sensitively.
            return username == storedUsername && password == storedPassword;
        }
    }
}
