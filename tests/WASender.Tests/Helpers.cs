/*
 * Test helpers: one dedicated STA thread running a WinForms message loop (WindowsFormsSynchronizationContext +
 * Application.Run) on which all UI code of the tests runs, and reflection access to private members.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WASender.Tests
{
    /// <summary>
    /// Every WinForms object the tests create lives on one background STA thread. Tests post work
    /// to it instead of touching forms from the xUnit thread.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// The static initializer starts that thread once, on first use of Ui. Every Run posts to
        /// the context it returns.
        /// </summary>
        private static readonly SynchronizationContext Ctx = StartThread();

        private static SynchronizationContext StartThread()
        {
            SynchronizationContext ctx = null;
            // The caller blocks on this event until the new thread has assigned ctx, so
            // StartThread never returns a null context.
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                ctx = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(ctx);
                ready.Set();
                // Application.Run with no form keeps the loop pumping for the life of the thread.
                // IsBackground lets the test process exit while it still runs.
                Application.Run();
            }) { IsBackground = true, Name = "ui" };
            // This has to come before Start, because the apartment is fixed when the thread
            // starts.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return ctx;
        }

        // Runs f on the UI thread and waits (bounded) for its result; exceptions surface in the test.
        public static T Run<T>(Func<Task<T>> f, int timeoutMs = 60000)
        {
            // Carries the result or exception from the async lambda on the UI thread back to the
            // blocked caller. If Run were called from the UI thread itself, it would block the
            // very loop the posted work needs and could only end by the timeout.
            var tcs = new TaskCompletionSource<T>();
            Ctx.Post(async _ =>
            {
                try { tcs.SetResult(await f()); }
                catch (Exception e) { tcs.SetException(e); }
            }, null);
            // A timeout does not cancel the posted work; it keeps running on the UI thread.
            if (!tcs.Task.Wait(timeoutMs)) throw new TimeoutException("UI action timed out");
            return tcs.Task.GetAwaiter().GetResult();
        }

        public static void Run(Func<Task> f, int timeoutMs = 60000) => Run(async () => { await f(); return 0; }, timeoutMs);
        public static T Get<T>(Func<T> f) => Run(() => Task.FromResult(f()));
        public static void Do(Action a) => Run(() => { a(); return Task.FromResult(0); });

        // Pumps (awaits) until cond holds; false on timeout.
        public static async Task<bool> Until(Func<bool> cond, int timeoutMs)
        {
            // Awaiting on the UI context lets the loop handle messages between checks. cond is
            // tested before the deadline, so with 3000 ms there are about 60 checks 50 ms apart.
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!cond())
            {
                if (DateTime.UtcNow > end) return false;
                await Task.Delay(50);
            }
            return true;
        }

        /// <summary>
        /// Null when no open form has that type.
        /// </summary>
        public static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault();
    }

    internal static class Priv
    {
        /// <summary>
        /// Instance and static members of any visibility, so one lookup serves private fields and
        /// static members alike.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Names are relative to the WASender namespace. The true argument makes a missing type
        /// throw rather than return null.
        /// </summary>
        public static Type Type(string name) => typeof(WaSenderForm).Assembly.GetType("WASender." + name, true);

        private static MemberInfo Member(Type t, string name)
        {
            // Walks up the base types because a private member declared on a base class is not
            // found through the derived type. A field wins over a property of the same name.
            for (; t != null; t = t.BaseType)
            {
                MemberInfo m = (MemberInfo)t.GetField(name, All) ?? t.GetProperty(name, All);
                if (m != null) return m;
            }
            throw new MissingMemberException(name);
        }

        public static object Get(object o, string name) => Get(o.GetType(), o, name);

        public static object Get(Type t, object o, string name)
        {
            var m = Member(t, name);
            // o is null for a static member.
            return m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        }

        public static void Set(object o, string name, object value)
        {
            var m = Member(o.GetType(), name);
            if (m is FieldInfo f) f.SetValue(o, value); else ((PropertyInfo)m).SetValue(o, value);
        }

        public static object Static(string type, string name, params object[] args) => Invoke(Type(type), null, name, args);

        // Calls the method with this name and argument count; out/ref values come back in args.
        private static object Invoke(Type t, object o, string name, object[] args)
        {
            // The method is chosen by name and parameter count only. When overloads share a count,
            // the first one GetMethods returns is used, and First throws when nothing matches.
            var m = t.GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return m.Invoke(o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static object Call(object o, string name, params object[] args) => Invoke(o.GetType(), o, name, args);
    }
}
