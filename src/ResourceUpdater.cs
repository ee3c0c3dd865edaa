/*
 * Keeps a resource list of path, MD5, size and package id, compares it with the local files, and
 * downloads the files that differ into the resource manager's extended path. ResListDownload or
 * ResourceCheck fill m_resList. ResourceCheck leaves the differing files in m_needDownload, and
 * ResourceDownload and FailResourceDownload fetch them, leaving what still fails in m_failed.
 * Blocking HTTP and hashing run on background threads. Their callbacks and the swaps of
 * m_needDownload and m_failed are queued as actions that Update runs on the main thread.
 * StopCompareAndDownload sets m_stop to end a compare or download early, and a stopped run queues
 * no final result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using UnityEngine;
using Common;

/// <summary>
/// Downloads the resource list and the resources that differ from it. The work runs on worker
/// threads; every callback runs on the main thread, from Update.
/// </summary>
public class ResourceUpdater : MonoBehaviour
{
    /// <summary>
    /// The pair depends on the caller. For a list download it is the byte length twice. For
    /// comparing it is files compared and files listed, and at the end the count and total size of
    /// the differing files. For downloading it is bytes done and bytes total, and on failure the
    /// failed count and the attempted count.
    /// </summary>
    public delegate void WebCallBack(ulong current, ulong total);

    private class ResInfo
    {
        public string path;
        public string md5;
        public ulong size;
        /// <summary>
        /// Lines without a fourth field get package 1.
        /// </summary>
        public int packageId;
    }

    public bool isStartCompare = false;
    public bool isStartDownload = false;

    /// <summary>
    /// One client is shared by every worker thread.
    /// </summary>
    private static readonly HttpClient s_client = new HttpClient();

    private string[] m_urls = new string[0];
    private string[] m_domains = new string[0];
    /// <summary>
    /// This is shared by all threads and advanced atomically, so each try, from any thread, moves
    /// to the next base URL. With three URLs the tries go to indexes 1, 2, 0, 1 and so on.
    /// </summary>
    private int m_urlIndex = 0;
    // : 最近读到的资源列表
    private Dictionary<string, ResInfo> m_resList = new Dictionary<string, ResInfo>();
    // : 比对后需要下载的资源
    private List<ResInfo> m_needDownload = new List<ResInfo>();
    // : 上次下载失败的资源
    private List<ResInfo> m_failed = new List<ResInfo>();
    /// <summary>
    /// Set by ResourceDownload and reused by FailResourceDownload as its tries per file.
    /// </summary>
    private int m_normalRetryTimes = 1;
    /// <summary>
    /// The flag is volatile so that worker loops see a stop set from the main thread.
    /// </summary>
    private volatile bool m_stop = false;
    private readonly ConcurrentQueue<Action> m_mainThreadCalls = new ConcurrentQueue<Action>();

    void Update()
    {
        Action call;
        // The loop drains until the queue is empty, so actions queued while it runs are handled in
        // the same frame.
        while (m_mainThreadCalls.TryDequeue(out call))
        {
            call();
        }
    }

    private void Post(WebCallBack callback, ulong current, ulong total)
    {
        // A null callback queues nothing.
        if (callback != null)
            m_mainThreadCalls.Enqueue(() => callback(current, total));
    }

    private static void RunWorker(Action work)
    {
        Thread thread = new Thread(() => work());
        // Background threads do not keep the process alive when it exits.
        thread.IsBackground = true;
        thread.Start();
    }

    public void SetDownloadUrlList(string[] urls, string[] domains)
    {
        m_urls = urls;
        // Domains pair with URLs by index. A non-empty domain replaces the request's Host header
        // for that URL only.
        m_domains = domains;
    }

    /// <summary>
    /// Fetches a file, each try from the next base URL, until its MD5 is the given one (any MD5
    /// when none is given). Null after the tries run out.
    /// </summary>
    private byte[] Download(string path, int retryTimes, string md5, bool isZip = false)
    {
        // With no URLs the loop never runs and the result is null.
        for (int i = 0; i < retryTimes && m_urls.Length > 0; i++)
        {
            int index = Interlocked.Increment(ref m_urlIndex) % m_urls.Length;
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, m_urls[index].TrimEnd('/') + "/" + path);
                if (m_domains != null && index < m_domains.Length && !string.IsNullOrEmpty(m_domains[index]))
                    request.Headers.Host = m_domains[index];
                HttpResponseMessage response = s_client.Send(request);
                // A failing status uses up the try.
                if (!response.IsSuccessStatusCode)
                    continue;
                byte[] bytes = response.Content.ReadAsByteArrayAsync().Result;
                if (isZip)
                {
                    using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes)))
                    using (MemoryStream entry = new MemoryStream())
                    {
                        // Only the first entry is taken. An archive with no entries throws, is
                        // logged below, and counts as a failed try.
                        zip.Entries[0].Open().CopyTo(entry);
                        bytes = entry.ToArray();
                    }
                }
                // The MD5 is checked on the unzipped bytes, and a mismatch uses up the try like an
                // error does.
                if (md5 == null || XStringTools.ToMD5(bytes) == md5)
                    return bytes;
            }
            catch (Exception e)
            {
                // Errors from the request, the read or the unzip end only this try.
                Debug.LogError("[ResourceUpdater] " + path + " : " + e.Message);
            }
        }
        return null;
    }

    private bool DownloadFile(ResInfo info, int retryTimes)
    {
        byte[] bytes = Download(info.path, retryTimes, info.md5);
        if (bytes == null)
            return false;
        // The path is joined by plain concatenation, and no separator is added between the parts.
        string filePath = ResourceManager.GetInstance().extendedPath + info.path;
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        File.WriteAllBytes(filePath, bytes);
        return true;
    }

    // Each line is "path : md5 : size", with the package id as an optional fourth field.
    private void ReadResList(string text)
    {
        // The list is built apart and swapped in whole at the end. A repeated path keeps its last
        // line, and a size or package id that fails to parse throws out of this method.
        Dictionary<string, ResInfo> resList = new Dictionary<string, ResInfo>();
        foreach (string line in text.Split('\n'))
        {
            // Trim drops the carriage return of CRLF lines. For example, "ui/main.ab : abc : 2048"
            // gives size 2048 and package 1. Lines with fewer than three fields, such as blank
            // ones, are skipped.
            string[] fields = line.Trim().Split(new string[] { " : " }, StringSplitOptions.None);
            if (fields.Length < 3)
                continue;
            ResInfo info = new ResInfo();
            info.path = fields[0];
            info.md5 = fields[1];
            info.size = ulong.Parse(fields[2]);
            info.packageId = fields.Length > 3 ? int.Parse(fields[3]) : 1;
            resList[info.path] = info;
        }
        m_resList = resList;
    }

    public void ResListDownload(string resPath, string md5, string zipResPath, int retryTimes, WebCallBack onSuccess, WebCallBack onFail)
    {
        m_stop = false;
        RunWorker(() =>
        {
            // When a zipped path is given it is fetched instead, and the MD5 is checked on the
            // unzipped list.
            bool isZip = !string.IsNullOrEmpty(zipResPath);
            byte[] bytes = Download(isZip ? zipResPath : resPath, retryTimes, md5, isZip);
            if (bytes == null)
            {
                Post(onFail, 0, 0);
                return;
            }
            // The list is saved unzipped under resPath, whichever path was fetched.
            string filePath = ResourceManager.GetInstance().extendedPath + resPath;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllBytes(filePath, bytes);
            // This replaces m_resList from the worker thread, not through the main-thread queue.
            ReadResList(Encoding.UTF8.GetString(bytes));
            Post(onSuccess, (ulong)bytes.Length, (ulong)bytes.Length);
        });
    }

    /// <summary>
    /// Compares each listed file's MD5 with the local one on threadNum threads.
    /// </summary>
    public void ResourceCheck(string resListPath, int threadNum, WebCallBack onCompareSucceed, WebCallBack onCompare, string resListMD5)
    {
        string filePath = ResourceManager.GetInstance().extendedPath + resListPath;
        byte[] bytes = XFileTools.Exists(filePath) ? File.ReadAllBytes(filePath) : new byte[0];
        // On a mismatch no callback runs and isStartCompare stays as it was. A missing list file
        // is hashed as zero bytes.
        if (XStringTools.ToMD5(bytes) != resListMD5)
        {
            Debug.LogError("[ResourceUpdater] resource list " + filePath + " does not match its MD5");
            return;
        }
        ReadResList(Encoding.UTF8.GetString(bytes));

        isStartCompare = true;
        m_stop = false;
        // Workers take entries one at a time from this shared queue, so each file is compared
        // exactly once. The bag collects results from several threads.
        ConcurrentQueue<ResInfo> toCompare = new ConcurrentQueue<ResInfo>(m_resList.Values);
        ConcurrentBag<ResInfo> different = new ConcurrentBag<ResInfo>();
        ulong total = (ulong)toCompare.Count;
        int compared = 0;
        // A threadNum of zero or less still starts one worker. The variable running counts live
        // workers.
        int running = Math.Max(threadNum, 1);
        // The bound is copied into count because the workers start decrementing running while this
        // loop is still starting them.
        for (int i = 0, count = running; i < count; i++)
        {
            RunWorker(() =>
            {
                ResInfo info;
                while (!m_stop && toCompare.TryDequeue(out info))
                {
                    if (ResourceManager.GetInstance().GetFileMD5(info.path) != info.md5)
                        different.Add(info);
                    // The counter is atomic, so the progress numbers rise by one per file across
                    // all threads; with 10 files the last post is 10 of 10.
                    Post(onCompare, (ulong)Interlocked.Increment(ref compared), total);
                }
                // Only the last worker to finish queues the result, unless a stop was requested.
                if (Interlocked.Decrement(ref running) > 0 || m_stop)
                    return;
                m_mainThreadCalls.Enqueue(() =>
                {
                    // The list is sorted by path because the bag's order depends on thread timing.
                    m_needDownload = different.OrderBy(item => item.path).ToList();
                    isStartCompare = false;
                    if (onCompareSucceed != null)
                        onCompareSucceed((ulong)m_needDownload.Count, (ulong)m_needDownload.Sum(item => (long)item.size));
                });
            });
        }
    }

    /// <summary>
    /// Downloads what the check found, up to the given package id. Each file has normalRetryTimes
    /// tries; those still failing get up to seniorRetryTimes more passes.
    /// </summary>
    public void ResourceDownload(int normalRetryTimes, int seniorRetryTimes, int toPackageId, WebCallBack onSucceed, WebCallBack onFail, WebCallBack onProgress)
    {
        isStartDownload = true;
        m_stop = false;
        m_normalRetryTimes = normalRetryTimes;
        // Files in packages above toPackageId stay in m_needDownload for a later call. For
        // example, toPackageId 1 takes package 1 and lines with no package field.
        List<ResInfo> files = m_needDownload.Where(item => item.packageId <= toPackageId).ToList();
        ulong total = (ulong)files.Sum(item => (long)item.size);
        RunWorker(() =>
        {
            ulong done = 0;
            List<ResInfo> failed = files;
            // The first pass tries every file, and each later pass retries only the files that
            // failed. With seniorRetryTimes 2 and normalRetryTimes 3, a file gets up to 3 passes
            // of 3 tries each.
            for (int pass = 0; pass <= seniorRetryTimes && failed.Count > 0 && !m_stop; pass++)
            {
                List<ResInfo> stillFailed = new List<ResInfo>();
                foreach (ResInfo info in failed)
                {
                    // After a stop, the remaining files are counted as failed without being tried.
                    if (m_stop || !DownloadFile(info, normalRetryTimes))
                    {
                        stillFailed.Add(info);
                        continue;
                    }
                    // Only successful files add their size, so progress reaches the total only
                    // when every file succeeds.
                    done += info.size;
                    Post(onProgress, done, total);
                }
                failed = stillFailed;
            }
            if (m_stop)
                return;
            m_mainThreadCalls.Enqueue(() =>
            {
                // This removes only files from this call that succeeded, and it runs on the main
                // thread, where the other writers of this list run.
                m_needDownload.RemoveAll(item => files.Contains(item) && !failed.Contains(item));
                m_failed = failed;
                isStartDownload = false;
                if (failed.Count == 0)
                {
                    if (onSucceed != null)
                        onSucceed(total, total);
                }
                else if (onFail != null)
                {
                    onFail((ulong)failed.Count, (ulong)files.Count);
                }
            });
        });
    }

    public void MissingResourceDownload(string resPath, int retryTimes, WebCallBack onSuccess)
    {
        ResInfo info;
        // A path missing from the current list does nothing and calls nothing back.
        if (!m_resList.TryGetValue(resPath, out info))
            return;
        RunWorker(() =>
        {
            // A failed download calls nothing back.
            if (DownloadFile(info, retryTimes))
                Post(onSuccess, info.size, info.size);
        });
    }

    /// <summary>
    /// Downloads again the files that the last download left failed.
    /// </summary>
    public void FailResourceDownload(WebCallBack onSuccess)
    {
        // The list is captured when the method is called, so a later download that replaces
        // m_failed does not change this run.
        List<ResInfo> files = m_failed;
        ulong total = (ulong)files.Sum(item => (long)item.size);
        RunWorker(() =>
        {
            // Each file gets one pass of m_normalRetryTimes tries. This run does not check the
            // stop flag.
            List<ResInfo> failed = files.Where(info => !DownloadFile(info, m_normalRetryTimes)).ToList();
            m_mainThreadCalls.Enqueue(() =>
            {
                m_failed = failed;
                m_needDownload.RemoveAll(item => files.Contains(item) && !failed.Contains(item));
                // A partial failure only updates m_failed and calls nothing back.
                if (failed.Count == 0 && onSuccess != null)
                    onSuccess(total, total);
            });
        });
    }

    public void StopCompareAndDownload()
    {
        // Workers finish the file they are on before they see the flag.
        m_stop = true;
        isStartCompare = false;
        isStartDownload = false;
    }

    public ulong GetFileSizeInResList(string path)
    {
        ResInfo info;
        // An unlisted path gives 0.
        return m_resList.TryGetValue(path, out info) ? info.size : 0;
    }

    /// <summary>
    /// Deletes each downloaded copy of a listed file whose MD5 differs from the list, so the
    /// packaged copy serves again where it matches.
    /// </summary>
    public void DeleteUselessUpdateRes()
    {
        string extendedPath = ResourceManager.GetInstance().extendedPath;
        foreach (ResInfo info in m_resList.Values)
        {
            string filePath = extendedPath + info.path;
            // Missing files and files not in the list are left alone.
            if (XFileTools.Exists(filePath) && XStringTools.ToMD5(File.ReadAllBytes(filePath)) != info.md5)
                XFileTools.Delete(filePath);
        }
    }
}
