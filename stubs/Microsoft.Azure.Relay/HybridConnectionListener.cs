// Small stand-in for the unavailable Microsoft.Azure.Relay package: listener side of a hybrid connection, served by RelayHub on loopback.
namespace Microsoft.Azure.Relay;
public sealed class HybridConnectionListener
{
 readonly TokenProvider tokenProvider;
 readonly object gate=new();
 readonly Queue<HybridConnectionStream> ready=new();
 readonly Queue<TaskCompletionSource<HybridConnectionStream?>> waiting=new();
 public HybridConnectionListener(Uri address,TokenProvider tokenProvider,bool webSocket){Address=address;this.tokenProvider=tokenProvider;}
 internal Uri Address{get;}
 public bool IsOnline{get;internal set;}
 public Action<RelayedHttpListenerContext>? RequestHandler{get;set;}
 public async Task OpenAsync(CancellationToken cancellationToken)
 {
  cancellationToken.ThrowIfCancellationRequested();
  var token=(await tokenProvider.GetTokenAsync(Address.AbsoluteUri,TimeSpan.FromHours(1)).ConfigureAwait(false)).TokenString;
  if(tokenProvider.Problem(token,Address) is { } problem)throw new RelayException("Listener abgewiesen: "+problem);
  RelayHub.Register(this);
 }
 public Task CloseAsync(TimeSpan timeout)
 {
  RelayHub.Unregister(this);
  lock(gate)
  {
   IsOnline=false;
   while(waiting.Count>0)waiting.Dequeue().TrySetResult(null);
   while(ready.Count>0)ready.Dequeue().Dispose();
  }
  return Task.CompletedTask;
 }
 // Completes with null once the listener is closed.
 public Task<HybridConnectionStream?> AcceptConnectionAsync()
 {
  lock(gate)
  {
   if(ready.Count>0)return Task.FromResult<HybridConnectionStream?>(ready.Dequeue());
   if(!IsOnline)return Task.FromResult<HybridConnectionStream?>(null);
   var next=new TaskCompletionSource<HybridConnectionStream?>(TaskCreationOptions.RunContinuationsAsynchronously);
   waiting.Enqueue(next);return next.Task;
  }
 }
 internal string? Check(string token)=>tokenProvider.Problem(token,Address);
 internal bool Offer(HybridConnectionStream stream)
 {
  lock(gate)
  {
   if(!IsOnline)return false;
   while(waiting.Count>0)if(waiting.Dequeue().TrySetResult(stream))return true;
   ready.Enqueue(stream);return true;
  }
 }
}
