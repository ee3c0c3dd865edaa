/*
 * Runs ResourceManager's update flow against a local HTTP server. Each test places packaged,
 * downloaded and served files and builds a resource list of "path : md5 : size" lines. It then
 * steps through fetching the list, checking local files against it and downloading what differs.
 * Wait starts each step with a callback and runs engine frames until that callback fires,
 * returning the (current, total) pair the step reported. This keeps the steps in order, so each
 * one sees what the previous one saved. Rm is the singleton that TestScene clears before every
 * test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common;
using UnityEngine;
using Xunit;

public class ResourceUpdaterTests : TestScene
{
    static ResourceManager Rm => ResourceManager.GetInstance();

    /// <summary>
    /// Host header of the latest request, written by the server thread and read by the test after
    /// Wait returns.
    /// </summary>
    string host;

    // Serves root/www; the second base URL refuses, so each first try fails over to the next.
    HttpListener Serve(string domain = "")
    {
        // Binding port 0 lets the system choose a free port, which is released at once so
        // HttpListener can take it; the trailing "/" makes the string usable as a listener prefix.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string port = ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener server = new HttpListener();
        server.Prefixes.Add("http://*:" + port);
        server.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // GetContext throws once the test's using closes the listener, and the empty
                    // catch then lets the background thread end.
                    HttpListenerContext context = server.GetContext();
                    host = context.Request.Headers["Host"];
                    // The request path without its leading slash maps to a file under root/www;
                    // any missing file gets a 404.
                    string file = Path.Combine(root, "www", context.Request.Url.AbsolutePath.Substring(1));
                    if (File.Exists(file))
                        context.Response.OutputStream.Write(File.ReadAllBytes(file));
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }) { IsBackground = true }.Start();
        // Domains pair with URLs by position; with "res.test" the test later sees that value
        // arrive as the Host header.
        Rm.SetDownloadUrlList(new[] { "http://127.0.0.1:" + port, "http://127.0.0.1:1" }, new[] { domain, "" });
        return server;
    }

    void Put(string path, byte[] data)
    {
        WriteFile(Path.Combine(root, "www", path), data);
    }

    static string Line(string path, byte[] data, string package = "")
    {
        // Same "path : md5 : size" form that TestScene writes into pack1_res_list, with an
        // optional package number appended as " : N".
        return path + " : " + XStringTools.ToMD5(data) + " : " + data.Length + package + "\n";
    }

    static string Saved(string path)
    {
        return Path.Combine(Application.persistentDataPath, path);
    }

    static ulong[] Wait(Action<ResourceUpdater.WebCallBack> start)
    {
        // The callback is passed in as either the success or the failure callback, so got is
        // filled by whichever one the step calls.
        ulong[] got = null;
        start((current, total) => got = new[] { current, total });
        Stopwatch watch = Stopwatch.StartNew();
        // Each pass runs one 0.02 s frame and sleeps 5 ms; after 10 s without a callback,
        // Assert.NotNull fails the test.
        while (got == null && watch.ElapsedMilliseconds < 10000)
        {
            Host.RunFrame(0.02f);
            Thread.Sleep(5);
        }
        Assert.NotNull(got);
        return got;
    }

    // Zipped list, check, download up to package 1, the size from the list, then the rest.
    [Fact]
    public void UpdateFetchesChangedAndMissingFilesUpToPackage()
    {
        // a matches its packaged copy, b's packaged copy is stale, c matches its downloaded copy,
        // and d and e are new, in packages 1 and 2.
        byte[] a = Text("a1"), b = Text("b22"), c = Text("c333"), d = Text("d4444"), e = Text("e55555");
        Package("a.txt", a);
        Package("b.txt", Text("old"));
        Downloaded("c.txt", c);
        GameManagerObject();
        string list = Line("a.txt", a) + Line("b.txt", b) + Line("c.txt", c) + Line("d.txt", d, " : 1") + Line("e.txt", e, " : 2");
        // The md5 is taken over the list text, not over the zip that carries list.txt.
        string md5 = XStringTools.ToMD5(Text(list));
        Put("list.zip", Bundle(("list.txt", Text(list))));
        Put("b.txt", b);
        Put("d.txt", d);
        Put("e.txt", e);
        using HttpListener server = Serve("res.test");

        Wait(done => Rm.StartDownloadResList("list.txt", md5, "list.zip", 2, done, null));
        Assert.Equal("res.test", host);
        int compared = 0;
        // All five entries are compared; b, d and e need fetching, 3 + 5 + 6 = 14 bytes.
        Assert.Equal(new ulong[] { 3, 14 }, Wait(done => Rm.StartCheckResources("list.txt", 2, done, (x, y) => compared++, md5)));
        Assert.Equal(5, compared);
        ulong progress = 0;
        // A package limit of 1 fetches b and d, 3 + 5 = 8 bytes, and progress ends at 8; e is not
        // fetched, yet its size of 6 comes from the list.
        Assert.Equal(new ulong[] { 8, 8 }, Wait(done => Rm.StartDownloadResources(2, 0, 1, done, null, (x, y) => progress = x)));
        Assert.Equal(8UL, progress);
        Assert.Equal(b, File.ReadAllBytes(Saved("b.txt")));
        Assert.Equal(d, File.ReadAllBytes(Saved("d.txt")));
        Assert.False(File.Exists(Saved("e.txt")));
        Assert.Equal(6UL, Rm.GetFileSize("e.txt"));
        // Raising the limit to package 2 fetches only e.
        Assert.Equal(new ulong[] { 6, 6 }, Wait(done => Rm.StartDownloadResources(2, 0, 2, done, null, null)));
    }

    [Fact]
    public void WrongMD5FailsAndFailedFilesAreFetchedAgain()
    {
        byte[] a = Text("a1"), b = Text("b22");
        string list = Line("a.txt", a) + Line("b.txt", b);
        string md5 = XStringTools.ToMD5(Text(list));
        Put("list.txt", Text(list));
        Put("a.txt", a);
        Put("b.txt", Text("bad"));
        GameManagerObject();
        using HttpListener server = Serve();

        // A wrong list md5 of "0" calls the failure callback with {0, 0}.
        Assert.Equal(new ulong[2], Wait(fail => Rm.StartDownloadResList("list.txt", "0", "", 2, null, fail)));
        Wait(done => Rm.StartDownloadResList("list.txt", md5, "", 2, done, null));
        // Nothing is packaged or downloaded, so both a and b need fetching.
        Wait(done => Rm.StartCheckResources("list.txt", 1, done, null, md5));
        // The served b does not match its listed md5, so the failure callback reports {1, 2}; a is
        // saved and b is not.
        Assert.Equal(new ulong[] { 1, 2 }, Wait(fail => Rm.StartDownloadResources(2, 1, 1, null, fail, null)));
        Assert.Equal(a, File.ReadAllBytes(Saved("a.txt")));
        Assert.False(File.Exists(Saved("b.txt")));
        Put("b.txt", b);
        // With the correct b now served, FailResourceDownload fetches it again and reports its 3
        // bytes.
        Assert.Equal(new ulong[] { 3, 3 }, Wait(done => Rm.FailResourceDownload(done)));
        Assert.Equal(b, File.ReadAllBytes(Saved("b.txt")));
    }

    // A stopped update does not keep later fetches of a missing file from running.
    [Fact]
    public void MissingFileIsFetchedAndStaleCopiesDeleted()
    {
        byte[] m = Text("m1"), s = Text("s22");
        // s.txt has a stale downloaded copy and is never served; x.txt is downloaded but not named
        // in the list.
        string list = Line("s.txt", s) + Line("z.txt", m);
        string md5 = XStringTools.ToMD5(Text(list));
        Put("list.txt", Text(list));
        Put("z.txt", m);
        Downloaded("s.txt", Text("stale"));
        Downloaded("x.txt", Text("x"));
        GameManagerObject();
        using HttpListener server = Serve();

        Wait(done => Rm.StartDownloadResList("list.txt", md5, "", 2, done, null));
        Wait(done => Rm.StartCheckResources("list.txt", 1, done, null, md5));
        // The download is started without waiting and stopped straight away.
        Rm.StartDownloadResources(2, 0, 1, null, null, null);
        Rm.StopCompareAndDownload();
        // z.txt is still fetched on its own afterwards, 2 bytes.
        Assert.Equal(new ulong[] { 2, 2 }, Wait(done => Rm.MissingResourceDownload("z.txt", 2, done)));
        // Removes s.txt, whose copy differs from the list, while x.txt, which the list does not
        // name, survives.
        Rm.DeleteUselessUpdateRes();
        Assert.Equal(m, File.ReadAllBytes(Saved("z.txt")));
        Assert.False(File.Exists(Saved("s.txt")));
        Assert.True(File.Exists(Saved("x.txt")));
    }
}
