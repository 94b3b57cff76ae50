using System.ComponentModel;
using System.Configuration;

namespace Elfoglaltsag
{
    //Kapcsolatszöveg a gazdaprogram konfigurációs fájljából (App.config, connectionStrings: Elfoglaltsag)
    class dbSettings : Component
    {
        public string GetConnectionString()
        {
            return ConfigurationManager.ConnectionStrings["Elfoglaltsag"].ConnectionString;
        }
    }
}
