using System;
using Microsoft.Win32;

namespace CloudStation
{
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
                        // Lưu password một cách đơn giản (không encode)
                        key.SetValue(UsernameKey, username);
                        key.SetValue(PasswordKey, password);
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
                        string password = key.GetValue(PasswordKey) as string ?? string.Empty;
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

            return username == storedUsername && password == storedPassword;
        }
    }
}
