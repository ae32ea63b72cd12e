/*
 * Holds the dialog state: the table format, the chosen action, the document's layer names and a
 * lease manager for licensing. The parameterless constructor gives a default TableInfo and no
 * AppInfo, while the path constructor sets up licensing and loads the format saved for that
 * document path.
 */
using PropertyChanged;
using System.Collections.Generic;
using Brimeto.AuthAPI;
using System.Reflection;

namespace Brimeto.XYT
{
    /// <summary>
    /// The PropertyChanged attribute weaves change notifications into the properties so WPF
    /// bindings refresh when they are set.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class Model
    {
        private const string AppName = "XYT";

        public Model()
        {
            Format = new TableInfo();
        }

        public Model(string docpath)
        {

            // The lease manager is built from AppName, the executing assembly and an embedded
            // string argument, and the assembly version is then stored as a product setting.
            AppInfo = UserStatus.Status.LeaseManagerFromAssembly(AppName, Assembly.GetExecutingAssembly(),
    "{\"e\":\"AQAB\",\"kid\":\"product_YOUR-PRODUCT-ID\",\"kty\":\"RSA\",\"n\":\"uZukmzMRc1_baNLkF6TEA3ZBS83U6Xmbq975RNFvNpR_W9RHcpsRVMRLfVBEsXMXLHS-EqbMHdh5A-Alni39LDksOeki4--5xyYJVE3UOeiixjfDCjEiLJoawS0tArUd7Tlv8ioOovObujpCtK0jKJUBCkbpkKTYp8yjD8FAVGXKEmNM5C4EEhuJ_cKQGaJH-KOQPlynEbOQJyW9RwxvOTSxf8-kIeQggr9QdZgac5sYYYa9RvGaqXASmq_xRuPEQXYQTsXUYXiBJnjJGJLJ6dOoJcZ696a1Qjbj2a6aXCnA695es_ECeolvEYZ-rZ6XPdqxzOcfHTunEwf9qOPC-KojLaTyHZN8H9LNgwvvLb6g2fa2V_y-oiDgSAUx_s7wstsVCPiF-RAc4iMT8qB8ddtTbbH5HRdYrvb4d8Hgnwk4vELPOlT5xEtCPRbAZ8vBa2JCc1jlRWUJK70KvPxE-7u4pacHada7Xysq-iBbSnqry7HBuZbTwl4J5go_jY9F2cmupAZj32pELjLpG29IDe7PKuAxF96Xc9B4MIOs3Lv0dakKA1A_4g6IEkDaGDF-Q5SsRB-sDwyf3iAAW66OcV4nStCdXoepdEDKleCd0Z5eW5UXcAAhtRcp4_FzsecNnIE7lxA8EhiGig5gHuZ6q3-ROFh7okfjA2-rgHwg-8c\"}",
    true);
            AppInfo.Settings.SetProductSetting("Version", AppInfo.Version);
            Format = TableInfo.LoadState(docpath);
        }
        public TableInfo Format { get; private set; }
        public ActionType Action { get; set; }
        public IEnumerable<string> DocumentLayers { get; set; } = new List<string>();
        public LeaseManager AppInfo { get; private set; }
    }
}
