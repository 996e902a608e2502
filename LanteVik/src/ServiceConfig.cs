/*
 * Holds one static BackUPConfig instance, created when the class initializes.
 */
namespace LanteVik
{
    public static class ServiceConfig
    {
        public static BackUPConfig _BackUPConfig =new BackUPConfig();
    }
}
