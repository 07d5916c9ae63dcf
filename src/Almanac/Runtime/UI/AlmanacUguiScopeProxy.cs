/*
 * Lets drawers written against an interface drive an AlmanacUguiScope. It creates a DispatchProxy
 * that implements the requested interface and forwards each call, through reflection, to the
 * scope's public instance method with the same name and exact parameter types. When no such method
 * exists, it throws MissingMethodException.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ZalraRia.Almanac.Runtime.UI;

public class AlmanacUguiScopeProxy : DispatchProxy
{
    private AlmanacUguiScope target;

    internal static object Create(Type contract, AlmanacUguiScope scope)
    {
        // The contract type is only known at run time, so DispatchProxy.Create<T, TProxy> is found
        // and closed through reflection.
        var proxy = typeof(DispatchProxy).GetMethods().First(m => m.Name == nameof(DispatchProxy.Create) && m.IsGenericMethodDefinition).MakeGenericMethod(contract, typeof(AlmanacUguiScopeProxy)).Invoke(null, null);
        ((AlmanacUguiScopeProxy)proxy).target = scope;
        return proxy;
    }

    protected override object Invoke(MethodInfo method, object[] args)
    {
        if (method is null || target is null)
            throw new InvalidOperationException("Scope proxy is not bound.");
        var types = method.GetParameters().Select(p => p.ParameterType).ToArray();
        // Parameter types must match exactly; the scope method's return value is passed back to
        // the caller unchanged.
        var implementation = typeof(AlmanacUguiScope).GetMethod(method.Name, BindingFlags.Instance | BindingFlags.Public, null, types, null);
        if (implementation is null)
            throw new MissingMethodException("Almanac's uGUI scope has no " + method.Name + "(" + string.Join(", ", types.Select(t => t.Name)) + ").");
        return implementation.Invoke(target, args);
    }
}
