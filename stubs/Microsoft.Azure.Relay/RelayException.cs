// Small stand-in for the unavailable Microsoft.Azure.Relay package: relay failures (refused token, no listener, relay unreachable).
namespace Microsoft.Azure.Relay;
public class RelayException:Exception
{
 public RelayException(string message):base(message){}
 public RelayException(string message,Exception inner):base(message,inner){}
}
