// Small stand-in for the unavailable Microsoft.Azure.Relay package: one HTTP request that RelayHub hands to a listener's RequestHandler.
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace Microsoft.Azure.Relay;
public sealed class RelayedHttpListenerContext
{
 internal RelayedHttpListenerContext(RelayedHttpListenerRequest request,RelayedHttpListenerResponse response){Request=request;Response=response;}
 public RelayedHttpListenerRequest Request{get;}
 public RelayedHttpListenerResponse Response{get;}
}
public sealed class RelayedHttpListenerRequest
{
 internal RelayedHttpListenerRequest(string httpMethod,Uri url,Stream inputStream){HttpMethod=httpMethod;Url=url;InputStream=inputStream;}
 public string HttpMethod{get;}
 public Uri? Url{get;}
 public Stream InputStream{get;}
}
public sealed class RelayedHttpListenerResponse
{
 readonly TcpClient tcp;readonly MemoryStream body=new();bool closed;
 internal RelayedHttpListenerResponse(TcpClient tcp)=>this.tcp=tcp;
 public HttpStatusCode StatusCode{get;set;}=HttpStatusCode.OK;
 public WebHeaderCollection Headers{get;}=new();
 public Stream OutputStream=>body;
 // Sends status, headers and the buffered body, then ends the connection.
 public async Task CloseAsync()
 {
  if(closed)return;closed=true;
  try
  {
   var content=body.ToArray();var head=new StringBuilder("HTTP/1.1 "+(int)StatusCode+" "+StatusCode+"\r\n");
   foreach(string name in Headers)head.Append(name).Append(": ").Append(Headers[name]).Append("\r\n");
   head.Append("Content-Length: ").Append(content.Length).Append("\r\nConnection: close\r\n\r\n");
   var stream=tcp.GetStream();var bytes=Encoding.UTF8.GetBytes(head.ToString());
   await stream.WriteAsync(bytes,0,bytes.Length).ConfigureAwait(false);
   await stream.WriteAsync(content,0,content.Length).ConfigureAwait(false);
  }
  finally{tcp.Close();}
 }
}
