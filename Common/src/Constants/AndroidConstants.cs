/*
 * Fixed integer request codes for Android permission, SMS consent and file-selection requests;
 * each value is distinct from the others.
 */
namespace Common.Constants
{
    public static class AndroidConstants
    {
        public const int RequestWriteExternalStoragePermissionCode = 100;

        public const int RequestSmsConsentCode = 200;

        public const int RequestSelectFileCode = 201;
    }
}
