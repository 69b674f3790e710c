using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

// Calls the running service (./run.sh test starts it) over SOAP 1.1, as a terminal does.
static class Soap
{
    static readonly HttpClient http = new HttpClient();
    static readonly XNamespace env = "http://schemas.xmlsoap.org/soap/envelope/", ns = "WGTONLINE";

    // Each argument is a name and a value; a string[] goes as an array of strings, a byte[] as base64.
    public static XElement Call(string method, params object[] args)
    {
        var body = new XElement(ns + method);
        for (int i = 0; i < args.Length; i += 2)
            body.Add(new XElement(ns + (string)args[i], args[i + 1] switch
            {
                string[] lines => lines.Select(l => new XElement(ns + "string", l)),
                byte[] bytes => Convert.ToBase64String(bytes),
                var value => value
            }));
        var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8080/Service.asmx")
        {
            Content = new StringContent(new XElement(env + "Envelope", new XElement(env + "Body", body)).ToString(), Encoding.UTF8, "text/xml")
        };
        request.Headers.Add("SOAPAction", "\"WGTONLINE/" + method + "\"");
        var answer = XDocument.Parse(http.Send(request).Content.ReadAsStringAsync().Result);
        var fault = answer.Descendants(env + "Fault").FirstOrDefault();
        if (fault != null)
            throw new Exception(fault.Element("faultstring").Value);
        return answer.Descendants(ns + method + "Result").FirstOrDefault();
    }

    public static string[] Strings(XElement result) => result.Elements().Select(e => e.Value).ToArray();

    // The rows that DownloadData answers for this SQL.
    public static string[] Rows(string sql) => Strings(Call("DownloadData", "sql", sql));
}
