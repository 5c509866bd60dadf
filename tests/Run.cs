using System.Reflection;
namespace Tests;
// Runs a program's own Main with a switch, as a user's start would, and keeps what it printed.
static class Run{
static readonly object Gate=new();
public static (int Code,string Out) Main(Assembly program,params string[] args){lock(Gate){var was=Console.Out;var o=new StringWriter();Console.SetOut(o);try{return ((int)program.EntryPoint!.Invoke(null,[args])!,o.ToString());}finally{Console.SetOut(was);}}}
}
