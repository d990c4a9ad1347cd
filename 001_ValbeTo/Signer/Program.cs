// The signer process: reads the smart card through PKCS#11 for the app.
// Arguments: the PKCS#11 module paths. One JSON object a line on stdin and stdout:
// a ready line at start, then "list" and "sign" requests until stdin ends.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

// Pkcs11Interop loads "libdl", which Debian 12 only has as libdl.so.2.
if (OperatingSystem.IsLinux())
    NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly,
        (name, assembly, path) => name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);

var factories = new Pkcs11InteropFactories();
var libraries = new Dictionary<string, IPkcs11Library>();
foreach (var module in args)
{
    try
    {
        libraries[module] = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, module, AppType.MultiThreaded);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"Cannot load {module}: {ex.Message}");
    }
}

Console.WriteLine(new JsonObject { ["ready"] = true }.ToJsonString());

string? line;
while ((line = Console.ReadLine()) != null)
{
    JsonObject response;
    try
    {
        var request = JsonNode.Parse(line)!.AsObject();
        response = (string?)request["command"] switch
        {
            "list" => List(),
            "sign" => Sign((string)request["module"]!, (string)request["thumbprint"]!, (string?)request["pin"],
                Convert.FromBase64String((string)request["data"]!)),
            var command => Error($"unknown_command {command}")
        };
    }
    catch (Pkcs11Exception ex)
    {
        response = Error(ex.RV.ToString());
    }
    catch (Exception ex)
    {
        response = Error(ex.Message);
    }
    Console.WriteLine(response.ToJsonString());
}

foreach (var library in libraries.Values)
    library.Dispose();

static JsonObject Error(string code) => new() { ["error"] = code };

// Every certificate of every initialised token, with whether its token needs a login and whether
// a key with its CKA_ID is there.
JsonObject List()
{
    var certificates = new JsonArray();
    foreach (var (module, slot, session) in Sessions())
    {
        using (session)
        {
            var loginRequired = slot.GetTokenInfo().TokenFlags.LoginRequired;
            foreach (var (der, id) in Certificates(session))
            {
                certificates.Add(new JsonObject
                {
                    ["der"] = Convert.ToBase64String(der),
                    ["module"] = module,
                    ["pinRequired"] = loginRequired,
                    // A token hides its private keys until login; the public key of the pair stands for them.
                    ["hasPrivateKey"] = FindKey(session, CKO.CKO_PRIVATE_KEY, id) != null
                                        || FindKey(session, CKO.CKO_PUBLIC_KEY, id) != null
                });
            }
        }
    }
    return new JsonObject { ["certificates"] = certificates };
}

// Signs the SHA-256 hash with CKM_RSA_PKCS over its DigestInfo, with the key of the certificate
// whose SHA-1 thumbprint is given.
JsonObject Sign(string module, string thumbprint, string? pin, byte[] hash)
{
    foreach (var (_, _, session) in Sessions(module))
    {
        using (session)
        {
            foreach (var (der, id) in Certificates(session))
            {
                if (!Convert.ToHexString(SHA1.HashData(der)).Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.IsNullOrEmpty(pin))
                    session.Login(CKU.CKU_USER, pin);
                var key = FindKey(session, CKO.CKO_PRIVATE_KEY, id);
                if (key == null)
                    return Error("no_private_key");
                var digestInfo = Convert.FromHexString("3031300D060960864801650304020105000420").Concat(hash).ToArray();
                var signature = session.Sign(factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), key, digestInfo);
                return new JsonObject { ["signature"] = Convert.ToBase64String(signature) };
            }
        }
    }
    return Error("certificate_not_found");
}

// Each certificate object's DER and CKA_ID.
IEnumerable<(byte[] Der, byte[] Id)> Certificates(ISession session) =>
    session.FindAllObjects(new List<IObjectAttribute> { factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) })
        .Select(certificate => session.GetAttributeValue(certificate, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID }))
        .Select(values => (values[0].GetValueAsByteArray(), values[1].GetValueAsByteArray()));

IObjectHandle? FindKey(ISession session, CKO keyClass, byte[] id) =>
    session.FindAllObjects(new List<IObjectAttribute>
    {
        factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, keyClass),
        factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id)
    }).FirstOrDefault();

// A session on each initialised token of the module (of every module when none is named).
IEnumerable<(string Module, ISlot Slot, ISession Session)> Sessions(string? module = null)
{
    foreach (var (path, library) in libraries)
    {
        if (module != null && path != module)
            continue;
        foreach (var slot in library.GetSlotList(SlotsType.WithTokenPresent))
        {
            if (!slot.GetTokenInfo().TokenFlags.TokenInitialized)
                continue;
            yield return (path, slot, slot.OpenSession(SessionType.ReadOnly));
        }
    }
}
