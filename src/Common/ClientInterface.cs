/*
 * A TCP client whose background thread owns the connection. The thread connects with a 2 s
 * timeout, drains readable data with non-blocking polls and decodes UTF-8 across reads. It cuts
 * the stream into messages at TerminalStr and retries once a second after a failure. SendData
 * writes from the caller's thread under a lock, and when asked to wait it registers a completion
 * that DispatchMessages fulfils from the receive thread, matched by command text. Subclasses plug
 * in through doCommon for every incoming message, ConnectBeginTrying/ConnectTried around each
 * attempt, and PeriodSend, which also paces the loop. Init must run first; until then SendData
 * returns "".
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 仪器通信的TCP客户端：后台线程负责连接、接收、按终止符拆分消息，断开后自动重连
    /// </summary>
    public class ClientInterface
    {
        /// <summary>
        /// 消息终止符
        /// </summary>
        protected string TerminalStr = "\n";
        /// <summary>
        /// 是否已连接
        /// </summary>
        protected volatile bool bIsConnect;
        string _ip = "";
        int _port;
        Thread _thread;
        CancellationTokenSource _cts;
        /// <summary>
        /// Replaced on each successful connect; CloseSocket disposes it but leaves the reference in
        /// place.
        /// </summary>
        TcpClient _tcp;
        /// <summary>
        /// Serializes writes so that bytes from two concurrent SendData calls do not interleave on
        /// the stream.
        /// </summary>
        readonly object _sendLock = new object();
        /// <summary>
        /// 等待应答的指令，键为ExtractCmd的结果
        /// </summary>
        readonly List<KeyValuePair<string, TaskCompletionSource<string>>> _waits = new List<KeyValuePair<string, TaskCompletionSource<string>>>();

        /// <summary>
        /// 启动后台通信线程
        /// </summary>
        public void Init(string ip, int port, ThreadPriority priority)
        {
            // Stops any previous thread first, so calling Init twice never leaves two threads
            // sharing the fields.
            DeInit();
            _ip = ip;
            _port = port;
            _cts = new CancellationTokenSource();
            _thread = new Thread(ThreadRun) { Name = "ClientInterface", IsBackground = true, Priority = priority };
            // The token is passed as thread state and cast back in ThreadRun.
            _thread.Start(_cts.Token);
        }
        /// <summary>
        /// 停止线程并关闭连接，可重复调用
        /// </summary>
        public void DeInit()
        {
            if (_cts != null)
            {
                // Cancelling also ends the 1 s retry wait early, because that wait is on the
                // token's wait handle.
                _cts.Cancel();
            }
            CloseSocket();
            // Skips Join when DeInit runs on the communication thread itself, for example from a
            // hook, since a thread cannot join itself; otherwise it waits at most 3 s and then
            // drops the reference anyway.
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join(3000);
            }
            _thread = null;
            // Cleared again so the object reports disconnected even if the join timed out.
            bIsConnect = false;
        }
        public bool IsConnected()
        {
            return bIsConnect;
        }
        /// <summary>
        /// 发送信息；waitTime大于0时等待同一指令的应答，返回不带终止符的应答，超时或未连接返回""
        /// </summary>
        public string SendData(string msg, int waitTime)
        {
            if (!bIsConnect)
            {
                return "";
            }
            string data = msg + TerminalStr;
            // The key comes from the message plus terminator, so "D1..00CalRead" yields
            // "D1..00CalRead". The entry is built on every call but registered only when waiting.
            var wait = new KeyValuePair<string, TaskCompletionSource<string>>(ExtractCmd(data), new TaskCompletionSource<string>());
            try
            {
                if (waitTime > 0)
                {
                    // Registered before writing, so a reply that arrives before Wait starts still
                    // finds its entry.
                    lock (_waits)
                    {
                        _waits.Add(wait);
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                lock (_sendLock)
                {
                    // The receive thread may have disposed _tcp meanwhile; the write then throws,
                    // the catch below logs it, and the call returns "".
                    _tcp.GetStream().Write(bytes, 0, bytes.Length);
                }
                // With waitTime <= 0 the call returns "" right after writing; otherwise a timeout
                // also gives "".
                if (waitTime <= 0 || !wait.Value.Task.Wait(waitTime))
                {
                    return "";
                }
                return wait.Value.Task.Result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return "";
            }
            finally
            {
                // Runs on every path, so a late reply cannot complete a wait nobody is reading. If
                // DispatchMessages already removed this entry, Remove finds nothing, because the
                // pair matches only its own TaskCompletionSource.
                lock (_waits)
                {
                    _waits.Remove(wait);
                }
            }
        }
        /// <summary>
        /// 从信息中提取指令：第一个空格或终止符之前的文本
        /// </summary>
        public virtual string ExtractCmd(string strSend)
        {
            // For example, "D2..00CalRead Device=NONE\n" gives "D2..00CalRead" (space first), and
            // "C0..00XID\n" gives "C0..00XID" (terminator first). With neither character present,
            // the whole string is returned.
            int pos = strSend.IndexOf(' ');
            int end = strSend.IndexOf(TerminalStr, StringComparison.Ordinal);
            if (pos < 0 || (end >= 0 && end < pos))
            {
                pos = end;
            }
            return pos < 0 ? strSend : strSend.Substring(0, pos);
        }
        /// <summary>
        /// 拆分接收的信息：第一个空格之前的指令，和之后不带终止符的参数
        /// </summary>
        public virtual string[] SplitRecv(string strRecv)
        {
            // For example, "C0..00XID D1 D2\n" gives ["C0..00XID", "D1 D2"], and with no space the
            // parameter is "". The result always has two elements, which DispatchMessages indexes
            // directly.
            if (strRecv.EndsWith(TerminalStr, StringComparison.Ordinal))
            {
                strRecv = strRecv.Substring(0, strRecv.Length - TerminalStr.Length);
            }
            int pos = strRecv.IndexOf(' ');
            if (pos < 0)
            {
                return new string[] { strRecv, "" };
            }
            return new string[] { strRecv.Substring(0, pos), strRecv.Substring(pos + 1) };
        }
        /// <summary>
        /// 执行收到的命令，基类不认识任何命令
        /// </summary>
        protected virtual bool doCommon(string strCmd, string strParam)
        {
            // DispatchMessages ignores the return value; overrides use it only to signal that they
            // handled the command.
            return false;
        }
        /// <summary>
        /// 开始尝试建立连接
        /// </summary>
        protected virtual void ConnectBeginTrying()
        {
        }
        /// <summary>
        /// 完成一次连接尝试，结果在bIsConnect中
        /// </summary>
        protected virtual void ConnectTried()
        {
        }
        /// <summary>
        /// 周期函数，每轮通信循环调用一次
        /// </summary>
        protected virtual bool PeriodSend()
        {
            // This 20 ms sleep sets the idle polling rate; an override that does not sleep makes
            // the loop spin. ThreadRun ignores the return value.
            Thread.Sleep(20);
            return true;
        }

        /// <summary>
        /// 线程函数：连接、接收、拆分消息，断开后每秒重连一次
        /// </summary>
        void ThreadRun(object state)
        {
            CancellationToken token = (CancellationToken)state;
            byte[] buf = new byte[4096];
            // Sized with GetMaxCharCount, so decoding one full buffer always fits.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
            // A single Decoder keeps partial multi-byte sequences between reads, so a UTF-8
            // character split across two Receive calls is not lost.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            StringBuilder recv = new StringBuilder();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!bIsConnect)
                    {
                        ConnectBeginTrying();
                        Connect(token);
                        ConnectTried();
                        if (!bIsConnect)
                        {
                            token.WaitHandle.WaitOne(1000);
                            continue;
                        }
                        // A new connection discards the previous connection's unfinished text and
                        // decoder state.
                        recv.Clear();
                        decoder.Reset();
                    }
                    Socket socket = _tcp.Client;
                    // Poll with a zero timeout does not block. It also reports a closed peer as
                    // readable, and Receive then returns 0.
                    while (bIsConnect && socket.Poll(0, SelectMode.SelectRead))
                    {
                        int n = socket.Receive(buf);
                        if (n == 0)
                        {
                            // 对方关闭了连接
                            CloseSocket();
                            break;
                        }
                        recv.Append(chars, 0, decoder.GetChars(buf, 0, n, chars, 0));
                        // Dispatches after every chunk; an incomplete tail stays in recv until
                        // more data arrives.
                        DispatchMessages(recv);
                    }
                    PeriodSend();
                }
                catch (Exception ex)
                {
                    // After cancellation, errors from the socket being closed are expected and not
                    // logged. Any error closes the socket, and the next pass reconnects.
                    if (!token.IsCancellationRequested)
                    {
                        Log.Error(ex);
                    }
                    CloseSocket();
                }
            }
        }
        void Connect(CancellationToken token)
        {
            TcpClient tcp = new TcpClient();
            try
            {
                // The attempt is abandoned after 2 s; a connection that succeeds after
                // cancellation was requested is discarded.
                if (tcp.ConnectAsync(_ip, _port).Wait(2000) && !token.IsCancellationRequested)
                {
                    // _tcp is assigned before the flag is set, so a caller that sees the
                    // connection as up also sees the new client.
                    _tcp = tcp;
                    bIsConnect = true;
                    return;
                }
            }
            catch (Exception)
            {
                // 连接失败，稍后重试
            }
            // Disposed on failure, timeout or cancellation, so only a kept client survives this
            // method.
            tcp.Dispose();
        }
        void CloseSocket()
        {
            // The flag is cleared first so SendData stops using the socket; the field is copied
            // because the receive thread can replace it.
            bIsConnect = false;
            TcpClient tcp = _tcp;
            if (tcp != null)
            {
                tcp.Dispose();
            }
        }
        /// <summary>
        /// 按终止符切出完整消息，交给doCommon和等待它的SendData
        /// </summary>
        void DispatchMessages(StringBuilder recv)
        {
            int pos;
            // For example, with recv holding "A 1\nB", one message "A 1\n" is taken and "B" stays
            // buffered.
            while ((pos = recv.ToString().IndexOf(TerminalStr, StringComparison.Ordinal)) >= 0)
            {
                string msg = recv.ToString(0, pos + TerminalStr.Length);
                recv.Remove(0, msg.Length);
                try
                {
                    try
                    {
                        string[] p = SplitRecv(msg);
                        doCommon(p[0], p[1]);
                    }
                    finally
                    {
                        // The finally block releases a waiting SendData even when doCommon throws;
                        // the outer catch then logs the error and moves on to the next message.
                        string cmd = ExtractCmd(msg);
                        lock (_waits)
                        {
                            int i = _waits.FindIndex(w => w.Key == cmd);
                            if (i >= 0)
                            {
                                // Passes the reply without its terminator; for "C0..00XID D1
                                // D2\n", pos is 15, giving "C0..00XID D1 D2".
                                _waits[i].Value.TrySetResult(msg.Substring(0, pos));
                                _waits.RemoveAt(i);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }
    }
}
