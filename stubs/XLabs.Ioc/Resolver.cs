// Stand-in for XLabs.Ioc: a small dependency container and the process-wide resolver.
using System;
using System.Collections.Generic;

namespace XLabs.Ioc
{
    public interface IResolver
    {
        T Resolve<T>() where T : class;

        object Resolve(Type type);
    }

    /// <summary>
    /// Holds instances and type mappings. A type registered with Register&lt;TI, TImpl&gt; gets a
    /// new TImpl at every resolve; an unregistered type resolves to null.
    /// </summary>
    public class SimpleContainer : IResolver
    {
        readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>();

        public void Register<T>(T instance) where T : class
        {
            factories[typeof(T)] = () => instance;
        }

        public void Register<TI, TImpl>() where TI : class where TImpl : class, TI
        {
            factories[typeof(TI)] = () => Activator.CreateInstance<TImpl>();
        }

        public IResolver GetResolver()
        {
            return this;
        }

        public T Resolve<T>() where T : class
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            Func<object> factory;
            return factories.TryGetValue(type, out factory) ? factory() : null;
        }
    }

    /// <summary>
    /// The process-wide resolver. It can be set only once until it is reset.
    /// </summary>
    public static class Resolver
    {
        static IResolver current;

        public static bool IsSet => current != null;

        public static void SetResolver(IResolver resolver)
        {
            if (current != null)
            {
                throw new InvalidOperationException("The resolver is already set.");
            }
            current = resolver;
        }

        public static void ResetResolver()
        {
            current = null;
        }

        public static T Resolve<T>() where T : class
        {
            return Current.Resolve<T>();
        }

        public static object Resolve(Type type)
        {
            return Current.Resolve(type);
        }

        static IResolver Current => current ?? throw new InvalidOperationException("The resolver is not set.");
    }
}
