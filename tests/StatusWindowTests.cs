/*
 * Checks that a generator's status window stacks above its host form once the generator is brought
 * to the front. It does this by reading the X11 top-level window names through libX11, so it needs
 * a running X display. Stacking lists the root window's children in the order XQueryTree returns
 * them, which X11 defines as bottom to top, and Above compares two names' positions in that list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EW;
using Xunit;

public class StatusWindowTests
{
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr d);
    [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out uint n);
    [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr name);
    [DllImport("libX11.so.6")] static extern int XFree(IntPtr p);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);

    /// <summary>Names of the top-level X windows, bottom to top.</summary>
    static List<string> Stacking()
    {
        var names = new List<string>();
        // XOpenDisplay with a zero name uses the DISPLAY environment variable; the children array
        // is released at the end and each fetched name inside the loop.
        IntPtr d = XOpenDisplay(IntPtr.Zero), root, parent, children;
        uint n;
        XQueryTree(d, XDefaultRootWindow(d), out root, out parent, out children, out n);
        for (int i = 0; i < n; i++)
        {
            IntPtr name;
            XFetchName(d, Marshal.ReadIntPtr(children, i * IntPtr.Size), out name);
            // Unnamed windows still add an empty entry, so list indices stay aligned with the
            // children array.
            names.Add(name == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(name));
            if (name != IntPtr.Zero) XFree(name);
        }
        XFree(children);
        XCloseDisplay(d);
        return names;
    }

    static bool Above(string a, string b)
    {
        var s = Stacking();
        // IndexOf gives -1 for an absent name, so a missing a yields false and a missing b makes
        // any present a count as above.
        return s.IndexOf(a) > s.IndexOf(b);
    }

    [Fact]
    public void StatusWindowComesToFront()
    {
        var gen = TestEnv.NewGen();
        using (var host = new Form { Text = "Host window" })
        {
            host.Show();
            // WindowHandle holds an int, so the handle is narrowed and the assert checks it
            // round-trips unchanged.
            gen.WindowHandle = host.Handle.ToInt32();
            Assert.Equal(host.Handle.ToInt32(), gen.WindowHandle);
            AGPVars.STATUS.ShowStatus2(gen.WindowHandle, "Status window");
            Assert.True(AGPVars.STATUS.Visible);
            Assert.False(AGPVars.STATUS.Modal);
            host.BringToFront();
            // DoEvents lets pending window messages run before the X stacking order is read.
            Application.DoEvents();
            Assert.True(Above("Host window", "Status window"));
            gen.BringToFront();
            Application.DoEvents();
            Assert.True(Above("Status window", "Host window"));
            Assert.False(AGPVars.STATUS.StatusIsCancelled());
            AGPVars.STATUS.CloseStatus();
            // Bringing the generator forward after CloseStatus must not show the status window
            // again.
            gen.BringToFront();
            Assert.False(AGPVars.STATUS.Visible);
        }
    }
}
