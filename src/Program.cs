using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LorbeVik
{
    /// <summary>
    /// Field defaults apply until other values are assigned, such as from deserialized settings.
    /// </summary>
    public class AppConfig {
        public string org_token = "YOUR_ORG_TOKEN";
        public string api_url = "https://pdf.portal.example/api.php";
        public string portal_url = "https://pdf.portal.example";
    }

    public class CertItem {
        public X509Certificate2 Cert;
        public string Display;
        /// <summary>
        /// ToString supplies the text a list control shows for this item; a null Display shows as
        /// empty.
        /// </summary>
        public override string ToString() 
        { 
            return Display; 
        }
    }
}
