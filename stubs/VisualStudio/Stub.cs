// Stands in for Visual Studio: its automation objects (DTE2, Commands2, Command, Windows2, Window,
// AddIn) as transparent proxies that hand each call to a dispatch function.
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace PowerTrackHost
{
  public class Stub : RealProxy
  {
    private readonly Func<string, object[], object> _dispatch;

    private Stub(Type type, Func<string, object[], object> dispatch) : base(type)
    {
      _dispatch = dispatch;
    }

    // dispatch gets the method name (get_X / set_X for properties) and the arguments, sets ref
    // arguments in place, and calls No for the members it does not answer.
    public static T Make<T>(Func<string, object[], object> dispatch)
    {
      return (T)new Stub(typeof(T), dispatch).GetTransparentProxy();
    }

    public static object No(string name)
    {
      throw new NotSupportedException(name);
    }

    public override IMessage Invoke(IMessage msg)
    {
      IMethodCallMessage call = (IMethodCallMessage)msg;
      object[] args = call.Args;
      try
      {
        object result = _dispatch(call.MethodName, args);
        return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
      }
      catch (Exception e)
      {
        return new ReturnMessage(e, call);
      }
    }
  }
}
