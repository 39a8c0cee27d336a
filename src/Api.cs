using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>L'API JSON du site du royaume.</summary>
internal static class Api
{
    // LAUNCHER_API remplace l'adresse du site, par exemple par le site de remplacement de stubs/.
    private static string Adresse { get { return Environment.GetEnvironmentVariable("LAUNCHER_API") ?? "https://wow.realm.example/api.php"; } }

    /// <summary>GET sans champs, sinon POST du formulaire ; suite s'ajoute à la requête.</summary>
    public static Dictionary<string, object> Appel(string action, string jeton, Dictionary<string, string> champs, string suite)
    {
        var req = (HttpWebRequest)WebRequest.Create(Adresse + "?action=" + action + suite);
        req.UserAgent = "BrisaRix";
        req.Timeout = 30000;
        if (!string.IsNullOrEmpty(jeton)) req.Headers["Authorization"] = "Bearer " + jeton;
        if (champs != null)
        {
            var corps = new StringBuilder();
            foreach (var kv in champs) corps.Append(corps.Length > 0 ? "&" : "").Append(kv.Key).Append('=').Append(Uri.EscapeDataString(kv.Value));
            byte[] o = Encoding.UTF8.GetBytes(corps.ToString());
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            using (Stream flux = req.GetRequestStream()) flux.Write(o, 0, o.Length);
        }
        using (var rep = req.GetResponse())
        using (var lecteur = new StreamReader(rep.GetResponseStream(), Encoding.UTF8))
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(lecteur.ReadToEnd()) ?? new Dictionary<string, object>();
    }

    public static bool Vrai(Dictionary<string, object> d, string cle)
    {
        object v;
        return d.TryGetValue(cle, out v) && v is bool && (bool)v;
    }

    public static string Txt(Dictionary<string, object> d, string cle)
    {
        object v;
        return d.TryGetValue(cle, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }
}
