/*
 * Loads the board and the product information for remote help, and turns expected product-check
 * failures into a product record that carries an error reason.
 */
using CybeRen.Pilot;
namespace CybeRen.Pilot;

public sealed record RemoteHelpProductInfo(string IssuerPublicKey,string Plan,DateTimeOffset ValidUntil,string? AvailabilityError=null,RemoteUsageView240? Usage=null);

public static class RemoteHelpContextLoader
{
 public static async Task<RemoteHelpProductContext> Load(Registration registration,Func<CancellationToken,Task<Board>> poll,Func<CancellationToken,Task<RemoteHelpProductInfo>> info,CancellationToken ct)
 {
  var board=await poll(ct);ct.ThrowIfCancellationRequested();RemoteHelpProductInfo product;
  // Only API errors and expected network errors are caught, and only when not cancelled. The
  // fallback has an empty key and plan, a minimum expiry and a reason code mapped from the API
  // error code.
  try{product=await info(ct);ct.ThrowIfCancellationRequested();}catch(Exception ex) when(!ct.IsCancellationRequested && ex is not OperationCanceledException && (ex is CybeRen.Pilot.ApiError || RemoteHelpNetworkRecovery.IsExpected(ex))){var reason=ex is ApiError a&&a.Code=="remote_license"?"remote-license-required":ex is ApiError b&&b.Code=="remote_disabled"?"remote-disabled":"remote-check-unavailable";product=new(string.Empty,string.Empty,DateTimeOffset.MinValue,reason);}
  return new(registration,board,product);
 }
}
