/*
 * Creates or refreshes a desktop shortcut to the client executable through the WScript.Shell COM
 * object, using late-bound reflection calls instead of a compiled interop type. Ensure rewrites
 * and saves the shortcut only when the existing one differs in target, working directory, icon or
 * arguments. EnsureForCurrentUser passes it the application root and the current user's desktop
 * folder, and turns any failure into a log line.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SyroVel
{
    public static class DesktopShortcut
    {
        /// <summary>
        /// Get and Set reach COM properties by name through InvokeMember, so no interop assembly is
        /// needed.
        /// </summary>
        private static object Get(object target, string name)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        private static void Set(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        }

        public static void Ensure(string root, string desktop)
        {
            var target = Path.Combine(root, "jalvanix.exe");
            // Checked before any COM work, so a shortcut is never written that points at a missing
            // executable.
            if (!File.Exists(target)) throw new FileNotFoundException("请完整解压客户端后运行天一奇迹。", target);
            var shortcut = Path.Combine(desktop, "jalvanix.lnk");
            object shell = null; object link = null;
            try
            {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                // CreateShortcut loads an existing .lnk at this path if there is one, so the Get
                // calls below read its current values.
                link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
                // The ",0" suffix picks the first icon in the file; the full string must match the
                // stored IconLocation exactly, apart from case.
                var icon = Path.Combine(root, "Launcher/Assets/launcher.ico") + ",0";
                // All four checks must pass for the early return, which leaves an up-to-date
                // shortcut untouched; comparisons ignore case, as Windows paths do.
                if (File.Exists(shortcut)
                    && string.Equals((string)Get(link, "TargetPath"), target, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((string)Get(link, "WorkingDirectory"), root, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((string)Get(link, "IconLocation"), icon, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty((string)Get(link, "Arguments"))) return;
                Set(link, "TargetPath", target);
                Set(link, "WorkingDirectory", root);
                Set(link, "IconLocation", icon);
                Set(link, "Arguments", "");
                Set(link, "Description", "天一奇迹登录器");
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                // Runs even when creation or Save throws, so neither COM object is left holding
                // references.
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        public static void EnsureForCurrentUser()
        {
            // Exceptions are logged rather than rethrown, so a shortcut failure never stops the
            // caller.
            try { Ensure(Core.Root, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); }
            catch (Exception error) { Core.Log("desktop shortcut: " + error.Message); }
        }
    }
}
