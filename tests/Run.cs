using System.Diagnostics;
using System.Reflection;
namespace Tests;
// Starts a program as a user does: in-process through its own Main, or as "mono program.exe switches".
static class Run{
static readonly object Gate=new();
public static (int Code,string Out) Main(Assembly program,params string[] args)=>Captured(()=>(int)program.EntryPoint!.Invoke(null,[args])!);
// Runs code of a program in this process and keeps what it printed; one at a time, as Console.Out is shared.
public static (int Code,string Out) Captured(Func<int> run){lock(Gate){var was=Console.Out;var o=new StringWriter();Console.SetOut(o);try{return (run(),o.ToString());}finally{Console.SetOut(was);}}}
public static (int Code,string Out) Exe(Assembly program,int seconds,params string[] args)=>Exe(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,Path.GetFileName(program.Location)),seconds,args);
public static (int Code,string Out) Exe(string file,int seconds,params string[] args){
 var start=new ProcessStartInfo("mono",string.Join(" ",new[]{file}.Concat(args).Select(a=>"\""+a+"\""))){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Temp()};
 using var p=Process.Start(start)!;var err=p.StandardError.ReadToEndAsync();var o=p.StandardOutput.ReadToEnd();
 if(!p.WaitForExit(seconds*1000)){p.Kill();throw new TimeoutException(string.Join(" ",args));}
 return (p.ExitCode,o+err.Result);}
// The program file copied alone into an empty folder, as install, update and recovery place it.
public static string Alone(Assembly program){var file=Path.Combine(Temp(),Path.GetFileName(program.Location));File.Copy(program.Location,file);return file;}
// The two ends of one loopback TCP connection.
public static async Task<(System.Net.Sockets.TcpClient Client,System.Net.Sockets.TcpClient Server)> Loopback(){
 var listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);listener.Start();
 try{var client=new System.Net.Sockets.TcpClient();var accept=listener.AcceptTcpClientAsync();await client.ConnectAsync(System.Net.IPAddress.Loopback,((System.Net.IPEndPoint)listener.LocalEndpoint).Port);return (client,await accept);}finally{listener.Stop();}}
public static string Temp(){var d=Path.Combine(Path.GetTempPath(),"cyberen-tests",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
}
