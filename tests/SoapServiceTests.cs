/*
 * Runs the driver's SOAP service end to end over HTTP on a loopback port and checks the XML
 * builders on their own. Requests are posted from a task while the test thread feeds
 * QSC_TimePassed ticks, which is what lets the control instance serve them; answers are parsed and
 * single elements read out by local name and namespace.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

public unsafe class SoapServiceTests
{
    /// <summary>
    /// WS-Addressing namespace, where Action, MessageID and RelatesTo live.
    /// </summary>
    private const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";

    /// <summary>
    /// Builds a SOAP 1.2 envelope with an empty body; the fixed MessageID lets the tests check that
    /// an answer's RelatesTo echoes it.
    /// </summary>
    private static string Envelope(string action)
    {
        return "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"" + Addressing + "\">"
            + "<soap:Header><wsa:Action>" + action + "</wsa:Action><wsa:MessageID>urn:uuid:42</wsa:MessageID></soap:Header>"
            + "<soap:Body/></soap:Envelope>";
    }

    // Sends each request on a connection of its own: the listener's restart after a fault ends
    // the open ones.
    private class Client : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            request.KeepAlive = false;
            return request;
        }
    }

    // Posts the body and gives the host's time ticks until the answer is back.
    private static XmlDocument Exchange(s_QSC_ControlInstance* control, string prefix, string body)
    {
        Task<string> reply = new Client().UploadStringTaskAsync(prefix, body);
        // At most 200 waits of up to 25 ms each, about five seconds; if the reply is still
        // pending, Result then blocks until it completes or throws.
        for (int i = 0; i < 200 && !reply.Wait(25); i++)
        {
            Module1.QSC_TimePassed(control);
        }
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(reply.Result);
        return doc;
    }

    /// <summary>
    /// Returns the first matching element's text, or null when there is none, so an absent element
    /// differs from an empty one.
    /// </summary>
    private static string Text(XmlDocument doc, string localName, string ns)
    {
        XmlNodeList nodes = doc.GetElementsByTagName(localName, ns);
        return (nodes.Count > 0) ? nodes.Item(0).InnerText : null;
    }

    [Fact]
    public void RemoveConfigIsAnsweredAndBadRequestsGetFaultsWhileTheListenerRestarts()
    {
        // Binding to port 0 picks a free port; the probe stops so the control instance can listen
        // on it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        s_QSC_ControlInstance* control = Module1.QSC_CreateControlInstance(prefix);
        try
        {
            // Input that is not XML and an unknown action both produce the same fault with code
            // Sender; the answer after them shows the service still serves requests.
            foreach (string bad in new[] { "not xml", Envelope("http://schema.partner.example/2008/OVID/VideoService/Other") })
            {
                XmlDocument fault = Exchange(control, prefix, bad);
                Assert.Equal("Internal XML error", Text(fault, "Text", "http://www.w3.org/2003/05/soap-envelope"));
                Assert.Equal("Sender", Text(fault, "Value", "http://www.w3.org/2003/05/soap-envelope"));
            }
            XmlDocument answer = Exchange(control, prefix, Envelope("http://schema.partner.example/2008/OVID/VideoService/RemoveConfig"));
            Assert.Equal(1, answer.GetElementsByTagName("RemoveConfigResponse", "http://schema.partner.example/2008/OVIDSchema").Count);
            // RelatesTo carries the request's MessageID.
            Assert.Equal("urn:uuid:42", Text(answer, "RelatesTo", Addressing));
        }
        finally
        {
            // Destroying the instance must report success even after the faults.
            Assert.Equal(e_QS_RESULT.QS_SUCCESS, Module1.QSC_DestroyControlInstance(control));
        }
    }

    [Fact]
    public void BuildersPutCodeReasonAndRelatesToWhereTheyBelong()
    {
        string packet = null;
        XmlDocument doc = new XmlDocument();
        // With a null third argument the fault is built without any RelatesTo element.
        Module1.CreateXmlFaultMessage(null, ref packet, null, "why", "Receiver");
        doc.LoadXml(packet);
        Assert.Equal("Receiver", Text(doc, "Value", "http://www.w3.org/2003/05/soap-envelope"));
        Assert.Equal("why", Text(doc, "Text", "http://www.w3.org/2003/05/soap-envelope"));
        Assert.Equal("en", ((XmlElement)doc.GetElementsByTagName("Text", "http://www.w3.org/2003/05/soap-envelope").Item(0)).GetAttribute("xml:lang"));
        Assert.Null(Text(doc, "RelatesTo", Addressing));
        Module1.CreateXmlFaultMessage(null, ref packet, "urn:uuid:7", "why", "Receiver");
        doc.LoadXml(packet);
        Assert.Equal("urn:uuid:7", Text(doc, "RelatesTo", Addressing));
        // Unlike the fault, the RemoveConfig response keeps a RelatesTo element when given null
        // and leaves it empty.
        Module1.CreateXmlRemoveConfigResponse(null, ref packet, null);
        doc.LoadXml(packet);
        Assert.Equal("", Text(doc, "RelatesTo", Addressing));
    }
}
