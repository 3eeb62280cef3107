/*
 * Rebuilds a set of game files in a temporary folder from pieces identified by MD5, then verifies
 * each whole file and moves it into the game folder. Run first loads each file's chunk index and
 * collects every missing piece once; each piece remembers all the file positions it fills. It then
 * scans seed files and copies any matching pieces locally. The remaining pieces are grouped into
 * byte ranges per pack and fetched by four workers, which write through Put into shared output
 * streams. A ".have" byte per chunk is saved periodically and on failure, so a later Run resumes
 * from the same temporary files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ObtaFen
{
    // Обновление кусками. Новая версия файла собирается из кусков, которые уже
    // есть на диске в переданных файлах-источниках. Остальное докачивается пачками.
    internal class DeltaUpdater
    {
        /// <summary>
        /// One distinct piece of content, keyed by its MD5. It records where it lies in a pack
        /// (Off, Stored bytes, Kind), its unpacked size Raw, and every (file index, chunk index)
        /// pair it must be written to. Done is set once it has been written to all targets. Bad
        /// counts hash mismatches across retries.
        /// </summary>
        private class Piece
        {
            public string Pack;
            public long Off;
            public int Stored, Raw, Bad;
            public byte Kind;
            public byte[] Md5;
            public volatile bool Done;
            public readonly List<KeyValuePair<int, int>> To = new List<KeyValuePair<int, int>>();
        }

        /// <summary>
        /// A run of pieces from one pack fetched with a single HTTP range request. Start and End
        /// read the first and last item; a Range is created only together with its first item.
        /// </summary>
        private class Range
        {
            public string Pack;
            public readonly List<Piece> Items = new List<Piece>();
            public long Start { get { return Items[0].Off; } }
            public long End { get { return Items[Items.Count - 1].Off + Items[Items.Count - 1].Stored; } }
        }

        private readonly string _gameDir, _tmpDir;
        private readonly Progress _pr;
        private readonly Action<Progress> _report;

        private GameFile[] _files;
        private ChunkIndex[] _idx;
        /// <summary>
        /// One open temporary file per game file, shared by all workers; writes lock on the stream
        /// object. An entry is set to null once its file is verified and closed.
        /// </summary>
        private FileStream[] _outs;
        /// <summary>
        /// Per file, one flag per chunk telling whether that chunk's bytes are already in the
        /// temporary file; persisted as the ".have" file.
        /// </summary>
        private bool[][] _have;
        /// <summary>
        /// Bytes received during the download stage, updated with Interlocked by the workers and
        /// read by the progress timer.
        /// </summary>
        private long _done;
        /// <summary>
        /// Number of tasks currently sleeping in Backoff.
        /// </summary>
        private int _waiting;
        /// <summary>
        /// UtcNow ticks of the last received byte.
        /// </summary>
        private long _lastBytesAt;

        /// <summary>
        /// Reused adds each matched piece's Raw size once, even when that piece fills several
        /// chunks. Downloaded is the total span of all ranges, including gap bytes that are read
        /// but not used.
        /// </summary>
        public long Reused, Downloaded;

        public DeltaUpdater(string gameDir, string tmpDir, Progress pr, Action<Progress> report)
        {
            _gameDir = gameDir; _tmpDir = tmpDir; _pr = pr; _report = report;
        }

        // пишем куски во временный файл в папке черновиков
        private static string TmpName(GameFile f) { return f.h + ".v3"; }

        /// <summary>
        /// Splits the 16 MD5 bytes starting at 'at' into two ulongs to form a dictionary key. Chunk
        /// k's hash sits at 16*k in ChunkIndex.Md5, so it can be looked up without copying.
        /// </summary>
        private static (ulong, ulong) Key(byte[] md5, int at) { return (BitConverter.ToUInt64(md5, at), BitConverter.ToUInt64(md5, at + 8)); }

        public async Task Run(List<GameFile> files, List<string> seeds, CancellationToken ct)
        {
            Directory.CreateDirectory(_tmpDir);
            _files = files.ToArray();
            int nf = _files.Length;
            _idx = new ChunkIndex[nf];
            _outs = new FileStream[nf];
            _have = new bool[nf][];

            try
            {
                _pr.Stage = "check"; _report(_pr);
                for (int i = 0; i < nf; i++) _idx[i] = await GetIndex(_files[i].i, ct).ConfigureAwait(false);

                // все куски, которые нужно собрать (одинаковые куски берём один раз)
                var pieces = new Dictionary<(ulong, ulong), Piece>();
                for (int i = 0; i < nf; i++)
                {
                    var ix = _idx[i];
                    string tmp = Path.Combine(_tmpDir, TmpName(_files[i]));
                    // A previous run's progress is used only if the temporary file has the exact
                    // final size and a ".have" file exists; otherwise every chunk starts as
                    // missing.
                    bool kept = File.Exists(tmp) && new FileInfo(tmp).Length == ix.FileSize
                                && File.Exists(tmp + ".have");
                    _outs[i] = new FileStream(tmp, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1 << 20);
                    if (_outs[i].Length != ix.FileSize) _outs[i].SetLength(ix.FileSize);  // резервируем место разом
                    _have[i] = new bool[ix.Count];
                    if (kept)
                    {
                        var have = File.ReadAllBytes(tmp + ".have");
                        // A ".have" file of the wrong length is ignored, leaving all flags false.
                        if (have.Length == ix.Count) for (int k = 0; k < ix.Count; k++) _have[i][k] = have[k] == 1;
                    }
                    for (int k = 0; k < ix.Count; k++)
                    {
                        if (_have[i][k]) continue;
                        var key = Key(ix.Md5, 16 * k);
                        Piece pc;
                        // Identical chunks, in one file or across files, share one Piece. Each is
                        // fetched or matched once and then written to every position listed in To.
                        if (!pieces.TryGetValue(key, out pc))
                        {
                            var m = new byte[16];
                            Buffer.BlockCopy(ix.Md5, 16 * k, m, 0, 16);
                            pieces[key] = pc = new Piece { Pack = ix.Packs[ix.Pack[k]], Off = ix.Off[k],
                                Stored = ix.Stored[k], Raw = ix.Raw[k], Kind = ix.Kind[k], Md5 = m };
                        }
                        pc.To.Add(new KeyValuePair<int, int>(i, k));
                    }
                }

                // источники для переиспользования — только существующие файлы
                var srcs = seeds.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (pieces.Count > 0 && srcs.Count > 0)
                {
                    // Scan progress is measured in bytes read from the seed files.
                    _pr.Stage = "scan"; _pr.Total = srcs.Sum(p => new FileInfo(p).Length);
                    _pr.Done = 0; _pr.Speed = 0; _report(_pr);
                    var last = DateTime.UtcNow;

                    using (var md5 = MD5.Create())
                    foreach (var src in srcs)
                    {
                        using (var s = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
                        Cdc.Split(s, (long off, int len, byte[] buf, int at) =>
                        {
                            Piece pc;
                            // A span from a seed is used only if its MD5 names a still-missing
                            // piece and its length equals that piece's unpacked size. The piece is
                            // then written to all its targets and is never matched again.
                            if (pieces.TryGetValue(Key(md5.ComputeHash(buf, at, len), 0), out pc) && !pc.Done && pc.Raw == len)
                            {
                                Put(pc, buf, at);
                                pc.Done = true;
                                Reused += len;
                            }
                        }, (long n) =>
                        {
                            // This callback reports bytes read; progress reports are throttled to
                            // one every 400 ms.
                            _pr.Done += n;
                            if ((DateTime.UtcNow - last).TotalMilliseconds > 400) { last = DateTime.UtcNow; _report(_pr); }
                        }, () => ct.IsCancellationRequested);
                    }
                    // Flags are saved after scanning so reused pieces survive an interrupted
                    // download.
                    SaveHave();
                }

                // Sorting by pack, then by offset, lets the loop below merge neighbours in a
                // single pass.
                var need = pieces.Values.Where(p => !p.Done).OrderBy(p => p.Pack, StringComparer.Ordinal).ThenBy(p => p.Off).ToList();

                // куски, лежащие рядом в одной пачке, сшиваем — одна дырка в индексе
                // не значит дырку в сети, доплюсовать до 64 КБ дешевле, чем ходить заново
                var ranges = new List<Range>();
                foreach (var pc in need)
                {
                    var last = ranges.Count > 0 ? ranges[ranges.Count - 1] : null;
                    // A new range starts on a different pack, on an overlapping offset, on a gap
                    // over 64 KiB, or when adding the piece would make the range span more than 16
                    // MiB. Example: a range from 0 ending at 1500 takes a piece at 40000 (gap
                    // 38500) but not one at 70000 (gap 68500).
                    if (last == null || last.Pack != pc.Pack || pc.Off < last.End
                        || pc.Off - last.End > 64 << 10 || pc.Off + pc.Stored - last.Start > Config.RangeMaxMb << 20)
                    {
                        ranges.Add(last = new Range { Pack = pc.Pack });
                    }
                    last.Items.Add(pc);
                }
                // The total includes gap bytes, since they are read from the network too.
                long total = ranges.Sum(r => r.End - r.Start);
                Log.Write($"Куски: нужно {pieces.Count}, взято из старых файлов {pieces.Count - need.Count} ({Reused >> 20} МБ), качать {need.Count} ({total >> 20} МБ, запросов {ranges.Count})");

                // качаем. По 4 потока; ошибка у одного — останавливает всех.
                if (ranges.Count > 0)
                {
                    _pr.Stage = "download"; _pr.Total = total; _pr.Done = 0; _pr.Speed = 0;
                    _pr.FilesLeft = nf; _report(_pr);
                    _done = 0; _lastBytesAt = DateTime.UtcNow.Ticks;

                    var queue = new ConcurrentQueue<Range>(ranges);
                    double speed = 0; long lastBytes = 0;
                    var sw = Stopwatch.StartNew();
                    var lastSave = DateTime.UtcNow;
                    // The progress timer first fires after 250 ms, then every 500 ms.
                    using (var tick = new Timer(_ =>
                    {
                        long done = Interlocked.Read(ref _done);
                        double sec = sw.Elapsed.TotalSeconds;
                        sw.Restart();
                        double now = sec > 0 ? (done - lastBytes) / sec : 0;
                        lastBytes = done;
                        // Speed is smoothed: the first sample is taken as is, and later samples
                        // mix 70% old with 30% new. For example, 1000 B/s old and 2000 B/s new
                        // give 1300 B/s.
                        speed = speed == 0 ? now : speed * 0.7 + now * 0.3;
                        _pr.Done = done; _pr.Speed = speed;
                        // Waiting is shown only while some task is backing off and no byte has
                        // arrived for over 30,000,000 ticks, which is 3 seconds at 100 ns per
                        // tick.
                        _pr.Waiting = Volatile.Read(ref _waiting) > 0 && (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastBytesAt)) > 30L * 1000 * 1000;
                        _report(_pr);
                        // Flags are also saved every 5 seconds so that an abrupt stop loses little
                        // progress.
                        if ((DateTime.UtcNow - lastSave).TotalSeconds > 5) { lastSave = DateTime.UtcNow; SaveHave(); }
                    }, null, 250, 500))
                    {
                        Exception fail = null;
                        // Four workers drain a shared queue. The first exception is kept with
                        // CompareExchange, the other workers stop taking new ranges after their
                        // current one, and the exception is rethrown once all have finished.
                        await Task.WhenAll(Enumerable.Range(0, Config.Parallel).Select(_ => Task.Run(async () =>
                        {
                            Range rg;
                            while (Volatile.Read(ref fail) == null && queue.TryDequeue(out rg))
                            {
                                try { await Fetch(rg, ct).ConfigureAwait(false); }
                                catch (Exception ex) { Interlocked.CompareExchange(ref fail, ex, null); }
                            }
                        })).ToArray()).ConfigureAwait(false);
                        if (fail != null) throw fail;
                    }
                    Downloaded = total;
                }
                SaveHave();

                // сверяем файлы целиком.
                _pr.Stage = "verify"; _pr.Total = _files.Sum(f => f.s); _pr.Done = 0; _pr.Waiting = false; _report(_pr);
                for (int i = 0; i < nf; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Any chunk still missing here means the data is incomplete, and it is
                    // reported as a hash failure.
                    if (_have[i].Any(h => !h)) throw new UpdateError("bad_hash");
                    // Flush(true) pushes the data to disk before the file is hashed from position
                    // 0.
                    _outs[i].Flush(true); _outs[i].Position = 0;
                    string got;
                    using (var h = new SHA256Cng()) got = Hash.Hex(h.ComputeHash(_outs[i]));
                    _outs[i].Dispose(); _outs[i] = null;
                    string tmp = Path.Combine(_tmpDir, TmpName(_files[i]));
                    // The whole-file SHA-256 is compared as a hex string against h, which also
                    // names the temporary file.
                    if (got != _files[i].h)
                    {
                        // A mismatching file is deleted along with its flags, so the next run
                        // builds it from scratch.
                        try { File.Delete(tmp); File.Delete(tmp + ".have"); } catch { }
                        throw new UpdateError("bad_hash");
                    }
                    string dst = Path.Combine(_gameDir, _files[i].p.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // Any existing target is deleted first because File.Move does not overwrite.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(tmp, dst);
                    try { File.Delete(tmp + ".have"); } catch { }
                    _pr.Done += _files[i].s; _report(_pr);
                }
            }
            catch
            {
                // Flags are saved before rethrowing, including on cancellation, so the next Run
                // can resume.
                SaveHave();
                throw;
            }
            finally
            {
                // Every stream still open is closed, ignoring errors, whether Run succeeded or
                // not.
                if (_outs != null) foreach (var o in _outs) { try { if (o != null) o.Dispose(); } catch { } }
            }
        }

        /// <summary>
        /// Writes a piece's unpacked bytes (Raw long, from buf at 'at') to every target chunk
        /// position taken from the index's At table, then marks each chunk present. The stream lock
        /// keeps Position and Write together when several workers write to the same file.
        /// </summary>
        private void Put(Piece pc, byte[] buf, int at)
        {
            foreach (var t in pc.To)
            {
                var s = _outs[t.Key];
                lock (s) { s.Position = _idx[t.Key].At[t.Value]; s.Write(buf, at, pc.Raw); }
                _have[t.Key][t.Value] = true;
            }
        }

        private void SaveHave()
        {
            // Returns early when Run has not yet set up its arrays.
            if (_files == null || _have == null) return;
            for (int i = 0; i < _files.Length; i++)
            {
                // Files already verified have a null stream, so they have no flags left to keep.
                if (_have[i] == null || _outs[i] == null) continue;
                try
                {
                    var b = new byte[_have[i].Length];
                    for (int k = 0; k < b.Length; k++) b[k] = _have[i][k] ? (byte)1 : (byte)0;
                    // The stream buffer is flushed before the flags are written, so chunks marked
                    // present have already been handed to the file.
                    lock (_outs[i]) _outs[i].Flush();
                    File.WriteAllBytes(Path.Combine(_tmpDir, TmpName(_files[i])) + ".have", b);
                }
                catch { }
            }
        }

        /// <summary>
        /// Downloads the chunk index whose SHA-256 hex is sha and checks it against that name.
        /// Failures are retried without limit, with Backoff between attempts. Only caller
        /// cancellation and UpdateError end the loop; UpdateError comes from refused access or a
        /// 404 on the third attempt.
        /// </summary>
        private async Task<ChunkIndex> GetIndex(string sha, CancellationToken ct)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, Config.Server + "/api/idx/" + sha);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Api.Token);
                    using (var stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Each attempt gets 45 seconds. A timeout not caused by ct lands in the
                        // general catch and is retried.
                        stall.CancelAfter(TimeSpan.FromSeconds(Config.StallSec));
                        using (var resp = await Api.Dl.SendAsync(req, HttpCompletionOption.ResponseContentRead, stall.Token).ConfigureAwait(false))
                        {
                            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                                throw new UpdateError("denied");
                            // A 404 on attempts 1 and 2 goes through EnsureSuccessStatusCode and
                            // is retried.
                            if (resp.StatusCode == HttpStatusCode.NotFound && attempt >= 3)
                                throw new UpdateError("no_file");
                            resp.EnsureSuccessStatusCode();
                            var body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            // The body must hash to the requested name; otherwise the attempt
                            // counts as failed.
                            if (Hash.Sha256Hex(body) != sha) throw new IOException("индекс не сошёлся по сумме");
                            return ChunkIndex.Parse(body);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (UpdateError) { throw; }
                catch (Exception ex)
                {
                    Log.Write($"Индекс {sha.Substring(0, 8)}, попытка {attempt}: {ex.Message}");
                    await Backoff(attempt, ct).ConfigureAwait(false);
                }
            }
        }

        private async Task Backoff(int attempt, CancellationToken ct)
        {
            Interlocked.Increment(ref _waiting);
            // The delay is 2^attempt seconds, capped at 30: attempt 1 waits 2 s, attempt 3 waits 8
            // s, and attempt 5 or later waits 30 s. _waiting stays raised for the whole delay so
            // the timer can show a waiting state.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(Config.RetryMaxSec, 1 << Math.Min(attempt, 5))), ct).ConfigureAwait(false); }
            finally { Interlocked.Decrement(ref _waiting); }
        }

        /// <summary>
        /// Fetches one range and retries until every piece in it is done. Each attempt requests
        /// only from the first to the last undone piece and reads the body in order. It skips gap
        /// bytes, checks each piece's MD5 and writes the piece at once, so pieces finished before a
        /// failure are not fetched again.
        /// </summary>
        private async Task Fetch(Range rg, CancellationToken ct)
        {
            int fails = 0, notFound = 0;
            for (;;)
            {
                var todo = rg.Items.Where(p => !p.Done).ToList();
                if (todo.Count == 0) return;

                long start = todo[0].Off, end = todo[todo.Count - 1].Off + todo[todo.Count - 1].Stored;
                long counted = 0, kept = 0;
                try
                {
                    using (var stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        var req = new HttpRequestMessage(HttpMethod.Get, Config.Server + "/api/pack/" + Uri.EscapeDataString(rg.Pack));
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Api.Token);
                        // The Range header's end is inclusive, hence end - 1.
                        req.Headers.Range = new RangeHeaderValue(start, end - 1);
                        stall.CancelAfter(TimeSpan.FromSeconds(Config.StallSec));
                        using (var resp = await Api.Dl.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false))
                        using (stall.Token.Register(() => { try { resp.Dispose(); } catch { } }))
                        {
                            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                                throw new UpdateError("denied");
                            // notFound counts across attempts; the third 404 gives up the update.
                            if (resp.StatusCode == HttpStatusCode.NotFound)
                            {
                                if (++notFound >= 3) throw new UpdateError("no_file");
                                throw new IOException("404");
                            }
                            // Any status other than 206 means the server did not honour the range,
                            // so body offsets would not match piece offsets.
                            if (resp.StatusCode != HttpStatusCode.PartialContent)
                                throw new IOException("ответ без Range: " + (int)resp.StatusCode);

                            using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                long cur = start;
                                foreach (var pc in todo)
                                {
                                    // Bytes between pieces are read and dropped to keep the stream
                                    // aligned with piece offsets.
                                    if (pc.Off > cur)
                                    {
                                        var skip = new byte[pc.Off - cur];
                                        // counted tracks the bytes received in this attempt.
                                        counted += await ReadExact(src, skip, stall, ct).ConfigureAwait(false); cur = pc.Off;
                                    }
                                    var data = new byte[pc.Stored];
                                    counted += await ReadExact(src, data, stall, ct).ConfigureAwait(false);
                                    cur += pc.Stored;
                                    // Kind 1 is Deflate-compressed to Raw bytes; pieces of other
                                    // kinds are stored as is.
                                    byte[] raw = pc.Kind == 1 ? Inflate(data, pc.Raw) : data;
                                    byte[] got;
                                    using (var m = MD5.Create()) got = m.ComputeHash(raw, 0, pc.Raw);
                                    if (!got.SequenceEqual(pc.Md5))
                                    {
                                        // Bad survives retries, so the third mismatch of the same
                                        // piece ends the update.
                                        if (++pc.Bad >= 3) throw new UpdateError("bad_hash");
                                        throw new IOException("кусок не сошёлся по сумме");
                                    }
                                    Put(pc, raw, 0);
                                    pc.Done = true;
                                    // kept records how many of the received bytes belong to pieces
                                    // already written.
                                    kept = counted;
                                }
                            }
                        }
                    }
                    // A clean pass resets the backoff counter; the next loop finds no undone
                    // pieces and returns.
                    fails = 0;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (UpdateError) { throw; }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) == 112) { throw new UpdateError("no_space"); }
                catch (UnauthorizedAccessException) { throw new UpdateError("access"); }
                catch (Exception ex)
                {
                    // полученное после последнего целого куска убираем из счёта — иначе при повторе оно посчитается дважды
                    Interlocked.Add(ref _done, -(counted - kept));
                    // Only retryable failures get here: network faults, stall timeouts, unexpected
                    // statuses and hash mismatches below the limit. Each is logged and followed by
                    // a growing Backoff.
                    Log.Write($"Пачка {rg.Pack} {start}-{end}, попытка {++fails}: {ex.GetType().Name}: {ex.Message}");
                    await Backoff(fails, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Fills buf completely, in reads of at most 128 KiB. Every read adds to the shared byte
        /// counter, stamps the last-byte time and re-arms the 45-second timer, so stall limits
        /// inactivity rather than total transfer time. Returns buf.Length; when it fails partway,
        /// its bytes leave the counter again, as Fetch only takes back whole reads.
        /// </summary>
        private async Task<long> ReadExact(Stream src, byte[] buf, CancellationTokenSource stall, CancellationToken ct)
        {
            int got = 0;
            try
            {
                while (got < buf.Length)
                {
                    int n = await src.ReadAsync(buf, got, Math.Min(128 << 10, buf.Length - got), stall.Token).ConfigureAwait(false);
                    // A read of zero bytes before buf is full means the connection ended early.
                    if (n <= 0) throw new IOException("связь оборвалась");
                    got += n;
                    Interlocked.Add(ref _done, n);
                    Interlocked.Exchange(ref _lastBytesAt, DateTime.UtcNow.Ticks);
                    stall.CancelAfter(TimeSpan.FromSeconds(Config.StallSec));
                }
            }
            catch { Interlocked.Add(ref _done, -got); throw; }
            return got;
        }

        /// <summary>
        /// Decompresses Deflate data into exactly raw bytes; any output beyond that is never read.
        /// Short output throws IOException, which Fetch retries like any other failed read.
        /// </summary>
        private static byte[] Inflate(byte[] data, int raw)
        {
            var outb = new byte[raw];
            using (var ds = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                int at = 0, n;
                while (at < raw && (n = ds.Read(outb, at, raw - at)) > 0) at += n;
                if (at != raw) throw new IOException("кусок не распаковался");
            }
            return outb;
        }
    }
}
