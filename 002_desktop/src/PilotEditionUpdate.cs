/*
 * Asks the update endpoint for the given edition and checks an RSA signature over the returned
 * payload with an embedded public key. Only after that check does it read the manifest inside the
 * payload. It returns a status message comparing the signed build number with the installed one
 * and, when asked, opens the edition's download page through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class PilotEditionUpdate
{
    internal static async Task<string> Check(string edition, int installed, bool openDownload)
    {
        const string key = "<RSAKeyValue><Modulus>xZw+L7xAJbC571i/McuCyqJhJoLGWS9w558J96hpgZXy8pQ0aAwfR3H8bTsm5tXARzPTNjNFW48x6Xtb81KrxRffDaTjGEeiAbbrC6U25LMl38Ty4f6HKAVp9HnZAWFMvdohIr1y+Y0NaSERaA0yQCsL9J0VhEKMuLqelRlANDywTToyT3E1ru00usG/lJrLwIDStMMa1LihVPoIOtRp+zxma6UHaj8zVYsyWq/nBi8aLjxMuge+U71MaX8rwiTfN/q5g/MzKm1Hoxt8qe5rf0LcsjTnCNwfrSX59VcMDnP/Uk0Yy+9425f3VN4J2S088PTxVigTndogCGyU61nh8v9LrcTrfMNUZtA4cGfTemZZ+7rLWXdCfNo4n3eXZ6ZCeAWFHHES3Q9bEg6c3m3uMG2BcRgtAKp/Q4HE2cFeibxh3QrCreG1vIXqx/DCiWGHgbRG4KRcQsYwNjYHIXfV6GCwZs6WiZMacZgB9sAUBWINNTaTOA5QB9tVy4RA/SWb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        string address = "https://vendor.example/api/updates/" + edition;
        // Redirects are refused, so the answer must come from the requested address itself.
        HttpWebRequest request = WebRequest.CreateHttp(address); request.AllowAutoRedirect = false; request.Timeout = 15000;
        using (WebResponse response = await request.GetResponseAsync())
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
            // This one serializer, with its 8192-character limit, parses both the envelope and the
            // signed manifest, so an oversized body fails before any verification.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8192 };
            // The envelope must hold base64 payload and signature entries; a missing entry throws
            // KeyNotFoundException.
            Dictionary<string, string> envelope = serializer.Deserialize<Dictionary<string, string>>(await reader.ReadToEndAsync());
            byte[] payload = Convert.FromBase64String(envelope["payload"]);
            using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider())
            {
                // The public key lives only in this object and is not saved to the machine's key
                // store.
                verifier.PersistKeyInCsp = false;
                verifier.FromXmlString(key);
                // Checks a SHA-256 PKCS#1 v1.5 signature over the exact payload bytes before they
                // are decoded as text.
                if (!verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope["signature"]))) throw new InvalidDataException("The update signature could not be verified.");
            }
            Dictionary<string, object> manifest = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            // The product and schema checks keep a validly signed manifest for another edition or
            // format from being accepted here.
            if ((string)manifest["product"] != edition || Convert.ToInt32(manifest["schema"]) != 1) throw new InvalidDataException("This update belongs to another edition.");
            int build = Convert.ToInt32(manifest["build"]);
            // An equal or lower build reports up to date, for example build 40 against installed
            // 42.
            if (build <= installed) return "You're up to date (build " + installed + ").";
            if (openDownload)
            {
                // An edition whose name ends in premium opens a different page from the others.
                string page = edition.EndsWith("premium", StringComparison.Ordinal) ? "https://vendor.example/premium/#" + edition + "-download" : "https://vendor.example/dcs-ai-atc/#" + edition;
                Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
            }
            return "Build " + build + " is available. " + (openDownload ? "Run the installer from the download page." : "Select Updates to download it.");
        }
    }
}
