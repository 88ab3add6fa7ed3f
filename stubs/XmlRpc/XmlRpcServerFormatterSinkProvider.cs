// Stand-in for XML-RPC.NET's XmlRpcServerFormatterSinkProvider: serves XML-RPC calls on a remoting channel.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    // It is also the sink of its channel.
    public class XmlRpcServerFormatterSinkProvider : BaseChannelSinkWithProperties, IServerChannelSinkProvider, IServerChannelSink
    {
        struct Fault
        {
            public int faultCode;
            public string faultString;
        }

        public IServerChannelSinkProvider Next { get; set; }

        public IServerChannelSink NextChannelSink { get; }

        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            return this;
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            XElement body;
            try
            {
                XElement call = XElement.Load(requestStream);
                string uri = (string)requestHeaders[CommonTransportKeys.RequestUri];
                Type type = RemotingServices.GetServerTypeForUri(uri);
                string name = call.Element("methodName").Value;
                ParameterInfo[] parameters = (type.GetMethod(name) ?? throw new MissingMethodException(type.Name, name)).GetParameters();
                // This stub reads each param only by its text and converts it by position to the
                // target parameter's type, so a type tag inside value is ignored: "<i4>2</i4>"
                // just gives "2". XML-RPC.NET instead parses each value according to its tag.
                object[] args = call.Descendants("param").Select((p, i) => Convert.ChangeType(p.Value, parameters[i].ParameterType)).ToArray();
                IMethodReturnMessage ret = (IMethodReturnMessage)ChannelServices.SyncDispatchMessage(new MethodCall(new[] { new Header("__Uri", uri),
                    new Header("__MethodName", name), new Header("__TypeName", type.AssemblyQualifiedName), new Header("__Args", args) }));
                body = new XElement("params", new XElement("param", Value(ret.Exception == null ? ret.ReturnValue : throw ret.Exception)));
            }
            catch (Exception e)
            {
                body = new XElement("fault", Value(new Fault { faultCode = 1, faultString = e.Message }));
            }
            responseMsg = null;
            responseHeaders = new TransportHeaders();
            responseHeaders["Content-Type"] = "text/xml";
            responseStream = new MemoryStream(Encoding.UTF8.GetBytes(new XElement("methodResponse", body).ToString()));
            return ServerProcessing.Complete;
        }

        static XElement Value(object o)
        {
            // This stub gives own tags only to int, string and arrays, and writes every other
            // value as a struct built from its public fields. XML-RPC.NET writes boolean, double
            // and the other standard XML-RPC types with their own tags.
            return new XElement("value", o is int ? new XElement("i4", o) : o is string ? new XElement("string", o)
                : o is Array array ? new XElement("array", new XElement("data", array.Cast<object>().Select(Value)))
                : new XElement("struct", o.GetType().GetFields().Select(f => new XElement("member", new XElement("name", f.Name), Value(f.GetValue(o))))));
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        {
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }
}
