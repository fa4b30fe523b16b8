/*
 * Supplies connection settings for the one destination named by DefaultDesName and null for every
 * other name; RfcManager registers it just long enough to resolve that destination.
 */
using SAP.Middleware.Connector;

namespace WindowsApplication1
{
    public class RfcDestinationConfig : IDestinationConfiguration
    {
        /// <summary>
        /// Name the destination manager is asked for; GetParameters answers only this exact string.
        /// </summary>
        public static readonly string DefaultDesName = "destination";

        public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;

        /// <summary>
        /// Forwards a change for the named destination to subscribers; with none attached it does
        /// nothing.
        /// </summary>
        public void OnConfigurationChanged(string destinationName, RfcConfigurationEventArgs args)
        {
            if (ConfigurationChanged != null)
            {
                ConfigurationChanged(destinationName, args);
            }
        }

        public SAP.Middleware.Connector.RfcConfigParameters GetParameters(string destinationName)
        {
            if (destinationName == RfcDestinationConfig.DefaultDesName)
            {
                RfcConfigParameters settings = new RfcConfigParameters();

                settings.Add("ASHOST", "192.168.5.101"); //해당 서버가 설치되어있는 IP 입력
                settings.Add("SYSNR", "00");
                settings.Add("USER", "<SAP_USER>"); //사용자 계정
                settings.Add("PASSWD", "<SAP_PASSWORD>"); //사용자 암호
                settings.Add("CLIENT", "100");
                settings.Add("LANG", "EN");
                settings.Add("POOL_SIZE", "5");
                settings.Add("MAX_POOL_SIZE", "10");
                settings.Add("IDLE_TIMEOUT", "60");
                settings.Add("CODEPAGE", "8500");

                return settings; //위 설정 정보 반환
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// True lets the destination manager subscribe to ConfigurationChanged, which
        /// OnConfigurationChanged raises.
        /// </summary>
        public bool ChangeEventsSupported()
        {
            return true;
        }
    }
}
