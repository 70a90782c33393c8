/*
 * Static file utilities: verifying a file by hash, size or version; creating a file's parent
 * directory; moving with overwrite; setting the creation time; and computing a SHA-256 checksum.
 * Most methods catch exceptions, log them through NLog and report failure as false or an empty
 * string, so callers must check the return values rather than expect exceptions.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace InstalatorCore.Windows
{
    public static class FileHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Checks run in priority order. A non-empty hash decides the result alone. Otherwise an
        /// empty version accepts the file when fileSize is 0 or equals its length. Otherwise the
        /// file's FileVersion or ProductVersion must equal version, and size is not compared. An
        /// empty path or a missing file always gives false.
        /// </summary>
        public static bool CheckFileCondition(string path, long fileSize, string version, string hash)
        {
            if (string.IsNullOrEmpty(path))
            {
                _logger.Info("Negatywna weryfikacja pobranego pliku - brak ścieżki " + path + " ");
                return false;
            }
            var fileinfo = new FileInfo(path);
            if (fileinfo.Exists)
            {
                if (!string.IsNullOrEmpty(hash))
                {
                    var calculatedHash = CalculateSha256Checksum(path);
                    // CalculateSha256Checksum returns upper-case hex, or an empty string on
                    // failure. The case-insensitive compare therefore lets a lower-case expected
                    // hash match, and a failed calculation never matches a non-empty hash.
                    if (hash.Equals(calculatedHash,StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Info($"Pozytywna weryfikacja pobranego pliku {path} rozmiar {fileSize} - sprawdzono hash {calculatedHash}");
                        return true;
                    }
                    else
                    {
                        _logger.Info($"Negatywna weryfikacja pobranego pliku {path} rozmiar {fileinfo.Length} - sprawdzono hash {calculatedHash} ,oczekiwano {hash}");
                        return false;
                    }
                }
                if (string.IsNullOrEmpty(version))
                {
                    // For example, fileSize 0 accepts any existing file. fileSize 1024 with a
                    // 1000-byte file falls through to the version check, which then fails because
                    // version is empty.
                    if (fileSize == 0 || (fileinfo.Length == fileSize))
                    {
                        _logger.Info($"Pozytywna weryfikacja pobranego pliku {path} rozmiar {fileSize} - sprawdzono rozmiar");
                        return true;
                    }
                }

                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrEmpty(version) && (fileVersionInfo.FileVersion == version || fileVersionInfo.ProductVersion == version))
                {
                    _logger.Info($"Pozytywna weryfikacja pobranego pliku {path} rozmiar {fileSize} wersja {version} - sprawdzono rozmiar i wersję");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// path is a file path, and only its parent directory is created. Returns whether that
        /// directory exists afterwards; any exception is logged and gives false.
        /// </summary>
        public static bool DirectoryExistsOrTryCreate(string path)
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                return Directory.Exists(directory);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie udało się utworzyć katalogu " + path);
                return false;
            }
        }

        public static bool MoveRenameFile(string currentPath, string destinationPath)
        {
            try
            {
                if (File.Exists(currentPath))
                {
                    string directory = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    // The existing destination is deleted before the move, so if the move then
                    // fails, the old destination file is already gone.
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                    }
                    File.Move(currentPath, destinationPath);
                    _logger.Info("Przeniesiono plik z " + currentPath + " do " + destinationPath + " ");
                    return true;
                }
                // A missing source is raised as an exception so it takes the same
                // log-and-return-false path as every other failure.
                throw new ArgumentException("currentPath");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie udało się przenieść pliku z " + currentPath + " do " + destinationPath + " " + ex.Message);
                return false;
            }
        }

        public static bool SetFileCreatedTime(string path, DateTime creationDateTime)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetCreationTime(path, creationDateTime);
                    _logger.Info($"Ustawiono datę utworzenia pliku {path} na {creationDateTime} ");
                    return true;
                }
                throw new ArgumentException("path");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie udało się ustawić datę utworzenia pliku" + path + " " + ex.Message);
                return false;
            }
        }

        public static string CalculateSha256Checksum(string path)
        {
            _logger.Info("Sprawdzam hash dla " + path);
            try
            {
                if (!File.Exists(path))
                {
                    throw new ArgumentException("Nie można obliczyć sha256 - plik " + path + " nie istnieje");
                }
                using (var hasher = new SHA256CryptoServiceProvider())
                {
                    // The stream lets other processes read and write while hashing, and it uses a
                    // 16 MiB buffer (0x1000000 bytes).
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0x1000000,true))
                    {
                        // BitConverter produces dash-separated upper-case hex pairs; removing the
                        // dashes leaves a 64-character string.
                        return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie można obliczyć sha256 dla " + path);
                // An empty string signals any failure, including a missing file.
                return string.Empty;
            }
        }
    }
}
