// Stand-in for the Map Maker's update server (the real one is outside this project), on 127.0.0.1 only.
//   dotnet run --project stubs/UpdateServer -- PORT EXE BUILD
// serves /mapmaker/info: "mapmaker BUILD SHA SIZE", computed from EXE; /mapmaker/sig: that info's
// RSA PKCS#1 v1.5 SHA-256 signature, made with key.pem (this stand-in's own key); /mapmaker/exe: EXE's bytes.
using System.Net;
using System.Security.Cryptography;
using System.Text;

byte[] exe = File.ReadAllBytes(args[1]);
byte[] info = Encoding.ASCII.GetBytes("mapmaker " + int.Parse(args[2]) + " " + Convert.ToHexStringLower(SHA256.HashData(exe)) + " " + exe.Length + "\n");
using var rsa = RSA.Create();
rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "key.pem")));
byte[] sig = rsa.SignData(info, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
listener.Start();
Console.WriteLine("Serving " + Encoding.ASCII.GetString(info).Trim() + " at http://127.0.0.1:" + args[0] + "/mapmaker/");
while (true)
{
    var ctx = listener.GetContext();
    byte[] body = ctx.Request.Url.AbsolutePath switch { "/mapmaker/info" => info, "/mapmaker/sig" => sig, "/mapmaker/exe" => exe, _ => null };
    ctx.Response.StatusCode = body == null ? 404 : 200;
    if (body != null) ctx.Response.OutputStream.Write(body);
    ctx.Response.Close();
}
