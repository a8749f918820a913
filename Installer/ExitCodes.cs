/*
 * Fixed process exit codes for the installer: zero means success, and each failure kind gets its
 * own value from 10 to 16.
 */
namespace PiperAgent.Installer;

public static class ExitCodes
{
    public const int Ok                    = 0;
    public const int CodeMissing           = 10;
    public const int EnrollFailed          = 11;
    public const int DowngradeRefused      = 12;
    public const int ServiceError          = 13;
    public const int CancelledOrUacDenied  = 14;
    public const int Other                 = 15;
    public const int RegistrationRefused   = 16;
}
