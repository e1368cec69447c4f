/*
 * Serves fixed bytes over HTTP for the update tests. The constructor starts a listener thread that
 * passes each request to the thread pool, where Answer logs the request's path and replies from
 * Files or with 404. Publish fills Files with a file list and one zip per file. Held and Release
 * let a test freeze one download while it is in progress, and Dispose releases it and closes the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace GameUpdater.Tests
{
	/// <summary>
	/// A static update server on 127.0.0.1: each path answers with its bytes, any other with 404.
	/// A request for Held waits until Release.
	/// </summary>
	sealed class UpdateServer : IDisposable
	{
		/// <summary>
		/// The port comes from FreePort when the instance is built, so each server gets its own
		/// port.
		/// </summary>
		public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		public readonly List<string> Requested = new List<string>();
		public readonly ManualResetEvent HeldRequested = new ManualResetEvent(false);
		public string Held;
		private readonly ManualResetEvent _release = new ManualResetEvent(false);
		private readonly HttpListener _listener = new HttpListener();

		public UpdateServer()
		{
			_listener.Prefixes.Add(Url);
			_listener.Start();
			new Thread(() =>
				{
					while (true)
					{
						HttpListenerContext context;
						try
						{
							// GetContext throws once Dispose closes the listener, which ends this
							// loop and the thread.
							context = _listener.GetContext();
						}
						catch (Exception)
						{
							return;
						}
						// Each request is answered on its own pool thread, so a held request does
						// not stop others from being served.
						ThreadPool.QueueUserWorkItem(_ => Answer(context));
					}
				}) {IsBackground = true}.Start();
		}

		private void Answer(HttpListenerContext context)
		{
			// Collapsing a doubled slash lets a request path with one still match a key of Files.
			var path = context.Request.Url.AbsolutePath.Replace("//", "/");
			lock (Requested)
				Requested.Add(path);
			if (path == Held)
			{
				HeldRequested.Set();
				// _release is a manual-reset event, so after Release or Dispose every held
				// request, whether waiting now or arriving later, goes through.
				_release.WaitOne();
			}
			try
			{
				byte[] body;
				if (Files.TryGetValue(path, out body))
					context.Response.OutputStream.Write(body, 0, body.Length);
				else
					context.Response.StatusCode = 404;
				context.Response.Close();
			}
			catch (Exception)
			{
				// the client went away
			}
		}

		/// <summary>
		/// Serves dir/files.xml listing each "\system\name" with the MD5 of its content, and
		/// dir/system/name.zip holding the file.
		/// </summary>
		public void Publish(string dir, params string[] namesAndContents)
		{
			var xml = new StringBuilder("<files>");
			// namesAndContents alternates names and contents. For example, Publish("fast",
			// "a.dat", "x") serves /fast/files.xml with one set for \system\a.dat and serves
			// /fast/system/a.dat.zip.
			for (var i = 0; i < namesAndContents.Length; i += 2)
			{
				var content = Encoding.UTF8.GetBytes(namesAndContents[i + 1]);
				xml.AppendFormat("<set name=\"\\system\\{0}\" hash=\"{1}\"/>", namesAndContents[i], Md5(content));
				Files["/" + dir + "/system/" + namesAndContents[i] + ".zip"] = Zip(namesAndContents[i], content);
			}
			Files["/" + dir + "/files.xml"] = Encoding.UTF8.GetBytes(xml + "</files>");
		}

		public static byte[] Zip(string entryName, byte[] content)
		{
			var zip = new MemoryStream();
			using (var zipStream = new ZipOutputStream(zip))
			{
				zipStream.PutNextEntry(new ZipEntry(entryName));
				zipStream.Write(content, 0, content.Length);
			}
			return zip.ToArray();
		}

		public void Release()
		{
			_release.Set();
		}

		public void Dispose()
		{
			_release.Set();
			_listener.Close();
		}

		public static string Md5(byte[] content)
		{
			return BitConverter.ToString(MD5.Create().ComputeHash(content)).Replace("-", "").ToLower();
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
