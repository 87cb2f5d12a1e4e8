/*
 * Core endpoint element whose Address prefers ApplicationSettings.Instance.ApiAddress over the
 * configured value. Setting it changes only the configured value.
 */
namespace QuasaRo.Client.Configuration
{
    public class QuasaRoCoreConfigurationElement : EndpointConfigurationElement
    {
        public override string Address
        {
            get => ApplicationSettings.Instance.ApiAddress ?? base.Address;
            set => base.Address = value;
        }
    }
}
