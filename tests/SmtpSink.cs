/*
 * Acts as a one-shot SMTP server on the loopback address: the constructor starts listening and
 * serves on a background task. That task accepts one client, answers each command with 250,
 * records RCPT addresses and the DATA body, and stops at QUIT. Dispose has to run before
 * Recipients and Data are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BackEnd.Tests
{
	/// <summary>
	/// Takes one SMTP session on 127.0.0.1 and keeps its recipients and message.
	/// </summary>
	internal sealed class SmtpSink : IDisposable
	{
		private readonly TcpListener _tl;
		private readonly Task _task;

		public List<string> Recipients { get; } = new List<string>();

		public StringBuilder Data { get; } = new StringBuilder();

		public SmtpSink(int i_iPort)
		{
			_tl = new TcpListener(IPAddress.Loopback, i_iPort);
			_tl.Start();
			// Listening starts before the task, so a client that connects right after construction
			// finds the port open.
			_task = Task.Run(serve);
		}

		private void serve()
		{
			using (TcpClient tc = _tl.AcceptTcpClient())
			using (NetworkStream ns = tc.GetStream())
			{
				var sr = new StreamReader(ns);
				var sw = new StreamWriter(ns) { AutoFlush = true, NewLine = "\r\n" };
				sw.WriteLine("220 sink");
				for (string sLine = sr.ReadLine(); sLine != null && !sLine.StartsWith("QUIT", StringComparison.Ordinal); sLine = sr.ReadLine())
				{
					if (sLine.StartsWith("RCPT", StringComparison.Ordinal))
					{
						// Keeps the text after the first '<' without the closing '>', so "RCPT
						// TO:<a@b>" gives a@b.
						Recipients.Add(sLine.Substring(sLine.IndexOf('<', StringComparison.Ordinal) + 1).TrimEnd('>'));
					}
					if (sLine == "DATA")
					{
						sw.WriteLine("354 go on");
						// Body lines are kept up to the lone dot that ends DATA; the dot itself is
						// not.
						for (string sData = sr.ReadLine(); sData != "."; sData = sr.ReadLine())
						{
							Data.AppendLine(sData);
						}
					}
					sw.WriteLine("250 ok");
				}
				sw.WriteLine("221 bye");
			}
		}

		/// <summary>
		/// Waits for the session to end.
		/// </summary>
		public void Dispose()
		{
			// Waits at most 20 seconds, then stops the listener so the next sink can bind the same
			// port.
			_task.Wait(TimeSpan.FromSeconds(20));
			_tl.Stop();
		}
	}
}
