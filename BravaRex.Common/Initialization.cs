namespace BravaRex.Common
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// Marks a static class whose [InitializationMethod] methods a start runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializationFixtureAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a static method that initializes a part of the program.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InitializationMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// Runs the initialization methods of a fixture.
    /// </summary>
    public static class InitializationRunner
    {
        /// <summary>
        /// Invokes each [InitializationMethod] of the [InitializationFixture] class that takes these arguments.
        /// </summary>
        public static void Run(Type fixture, params object[] arguments)
        {
            if (!fixture.IsDefined(typeof(InitializationFixtureAttribute), false))
            {
                throw new ArgumentException(fixture.FullName + " is not an initialization fixture", "fixture");
            }

            var methods = fixture.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.IsDefined(typeof(InitializationMethodAttribute), false) && m.GetParameters().Length == arguments.Length);
            foreach (MethodInfo method in methods)
            {
                Log.LogInformation("Initializing {0}.{1}", fixture.Name, method.Name);
                try
                {
                    method.Invoke(null, arguments);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }
    }
}
