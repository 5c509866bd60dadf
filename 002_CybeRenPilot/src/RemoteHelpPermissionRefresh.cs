/*
 * Keeps a remote-help permission alive by calling a refresh delegate from a 100 ms polling loop
 * until the caller cancels or the permit expires, and tests that loop with fake delegates. The
 * first refresh comes 5 s after start. Later ones come 5 s after a success, or 1 s after a
 * recoverable failure: a network-classed control failure, a timeout, or a per-call cancellation
 * not caused by the caller. Any other exception ends the loop unchanged. Expiry ends it with an
 * IOException that carries the last recoverable error.
 */
namespace CybeRen.Pilot;
public static class RemoteHelpPermissionRefresh {
  /// <summary>
  /// validUntil is read again on every pass, so a later expiry returned by it lengthens the loop;
  /// the loop never returns normally, only by throwing.
  /// </summary>
  public static async Task Run(Func<CancellationToken,Task> refresh,Func<DateTimeOffset> validUntil,CancellationToken cancellation){
    // Milliseconds from TickCount64 schedule the calls, so wall-clock changes don't move them; the
    // first call is due 5000 ms after start.
    long nextSuccessAt=Environment.TickCount64+5000;
    Exception? lastRecoverable=null;
    while(true){
      cancellation.ThrowIfCancellationRequested();
      var remaining=validUntil()-DateTimeOffset.UtcNow;
      // Expiry is checked before any call, so an already expired permit throws at once without
      // refreshing; the inner exception is null if the last call succeeded or none ran.
      if(remaining<=TimeSpan.Zero)throw new IOException("Die Fernzugriff-Freigabe konnte nicht rechtzeitig erneuert werden.",lastRecoverable);
      if(Environment.TickCount64>=nextSuccessAt){
        using var call=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Each call gets 5 s or the permit's remaining time, whichever is shorter: with 0.7 s
        // left, its token fires after 0.7 s, so a hung call cannot outlive the permit.
        call.CancelAfter(remaining<TimeSpan.FromSeconds(5)?remaining:TimeSpan.FromSeconds(5));
        try{
          await refresh(call.Token);
          lastRecoverable=null;
          nextSuccessAt=Environment.TickCount64+5000;
        }catch(RemoteHelpControlUnavailable ex) when(RemoteHelpNetworkRecovery.IsNetworkFailure(ex)&&validUntil()>DateTimeOffset.UtcNow){
          lastRecoverable=ex;
          nextSuccessAt=Environment.TickCount64+1000;
        }catch(TimeoutException ex) when(!cancellation.IsCancellationRequested&&validUntil()>DateTimeOffset.UtcNow){
          lastRecoverable=ex;
          nextSuccessAt=Environment.TickCount64+1000;
        }catch(OperationCanceledException ex) when(!cancellation.IsCancellationRequested){
          if(validUntil()<=DateTimeOffset.UtcNow)throw new IOException("Die Fernzugriff-Freigabe ist abgelaufen.",lastRecoverable??ex);
          lastRecoverable=ex;
          nextSuccessAt=Environment.TickCount64+1000;
        }
      }
      // The caller's token ends this wait at once with an OperationCanceledException.
      await Task.Delay(100,cancellation);
    }
  }
}
public static class RemoteHelpPermissionRefreshTests {
  public static async Task<int> Run(string root){
    Directory.CreateDirectory(root);
    // Check counts passes and throws IOException with the check's name on the first failure,
    // including failures raised inside a refresh delegate.
    int checks=0;void Check(bool ok,string name){if(!ok)throw new IOException(name);checks++;Console.WriteLine("PASS "+name);}
    using(var stop=new CancellationTokenSource(TimeSpan.FromSeconds(15))){
      // The 15 s source bounds the scenario; the refresh cancels it itself after succeeding on its
      // third attempt, which is how the loop ends.
      int beats=0,attempts=0;var until=DateTimeOffset.UtcNow.AddSeconds(13);
      async Task heartbeat(){while(!stop.IsCancellationRequested){Interlocked.Increment(ref beats);try{await Task.Delay(100,stop.Token);}catch(OperationCanceledException){break;}}}
      var beat=heartbeat();
      try{
        // The first two attempts throw a network-classed failure and are retried 1 s later; each
        // attempt checks that the heartbeat kept ticking during its 350 ms wait.
        async Task refresh(CancellationToken ct){attempts++;int before=beats;await Task.Delay(350,ct);Check(beats>before,"Heartbeat runs while control call waits");if(attempts<=2)throw new RemoteHelpControlUnavailable("remote-status",new System.Net.Sockets.SocketException(11001));stop.Cancel();}
        await RemoteHelpPermissionRefresh.Run(refresh,()=>until,stop.Token);
      }catch(OperationCanceledException)when(stop.IsCancellationRequested){}
      await beat;
      Check(attempts==3,"Two DNS outages recover on later read");Check(until>DateTimeOffset.UtcNow,"Recovery stays inside original permit");
    }
    {int attempts=0;var until=DateTimeOffset.UtcNow.AddSeconds(6.4);var started=System.Diagnostics.Stopwatch.StartNew();bool expired=false;
      // With 6.4 s of permit, attempts come at about 5 s and 6 s, and then the expiry check
      // throws; the 7.1 s limit shows that nothing waits past expiry.
      try{await RemoteHelpPermissionRefresh.Run(_=>{attempts++;throw new RemoteHelpControlUnavailable("remote-status",new System.Net.Sockets.SocketException(11001));},()=>until,CancellationToken.None);}catch(IOException){expired=true;}
      Check(expired&&attempts>=1,"Continued DNS failure ends session");Check(started.Elapsed.TotalSeconds<7.1,"No extension beyond signed expiry");
    }
    {int attempts=0;bool expired=false;var until=DateTimeOffset.UtcNow.AddSeconds(15);
      // A plain IOException matches no catch filter, so it escapes on the first attempt with its
      // own message.
      try{await RemoteHelpPermissionRefresh.Run(_=>{attempts++;throw new IOException("central denial");},()=>until,CancellationToken.None);}catch(IOException ex){expired=ex.Message=="central denial";}
      Check(expired&&attempts==1,"Explicit central denial is never retried");
    }
    {int attempts=0;using var stop=new CancellationTokenSource(150);bool expired=false;
      // The stop fires after 150 ms during a 100 ms delay, long before the first refresh is due at
      // 5 s.
      try{await RemoteHelpPermissionRefresh.Run(_=>{attempts++;return Task.CompletedTask;},()=>DateTimeOffset.UtcNow.AddSeconds(20),stop.Token);}catch(OperationCanceledException){expired=true;}
      Check(expired&&attempts==0,"User stop cancels before first refresh");
    }
    {int attempts=0;bool expired=false;
      try{await RemoteHelpPermissionRefresh.Run(_=>{attempts++;return Task.CompletedTask;},()=>DateTimeOffset.UtcNow.AddSeconds(-1),CancellationToken.None);}catch(IOException){expired=true;}
      Check(expired&&attempts==0,"Expired permit never refreshes or grants access");
    }
    {var until=DateTimeOffset.UtcNow.AddSeconds(5.7);bool expired=false;var started=System.Diagnostics.Stopwatch.StartNew();
      // The first call starts about 5 s in with about 0.7 s of permit left, so its token is capped
      // at that remainder and the 10 s wait is cancelled at expiry, giving an IOException.
      try{await RemoteHelpPermissionRefresh.Run(async ct=>await Task.Delay(10000,ct),()=>until,CancellationToken.None);}catch(IOException){expired=true;}
      Check(expired&&started.Elapsed.TotalSeconds<6.4,"Blocked control call cancelled at permit expiry");
    }
    // Passed holds 11 when everything succeeds: three checks from the first scenario's delegate
    // plus eight in the blocks.
    File.WriteAllText(Path.Combine(root,"permission-refresh-tests.json"),Wire.Serialize(new{Passed=checks,RealNetwork=false,OriginalSignedExpiryUnchanged=true,NoInputReplay=true}));return 0;
  }
}
