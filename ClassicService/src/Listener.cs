/*
 * Accepts TCP connections on its own foreground thread. It wraps each socket in a Client, records
 * the Client in a static list shared by every Listener, and starts it. Before each new Client is
 * created, PruneClients drops entries that are not in use and, when BuildSettings.IdleMillis is
 * nonzero, kills clients silent for longer than that. Stop kills every recorded client, stops the
 * socket listener and aborts the thread if it still runs. Start must come first, since Stop and
 * Listening read the thread it creates.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace ClassicService
{
	public class Listener
	{
		#region Class Variables


		private int _nPort = 0;
		private int _nDefaultKeyLen = 0;
		private bool _bSecure = true;
		private TcpListener _tcpListener = null;
		private Thread _listenThread = null;
		/// <summary>
		/// Static, so all Listener instances share and prune one list; every access locks its
		/// SyncRoot.
		/// </summary>
		private static ArrayList _Clients = new ArrayList();
		#endregion

		public Listener(IPAddress ipAddress, int portNumber, bool secure, int nDefaultKeyLen)
		{
			_nPort = portNumber;
			_bSecure = secure;
			_nDefaultKeyLen = nDefaultKeyLen;
			_tcpListener = new TcpListener(ipAddress, _nPort);
		}


		public void Start()
		{
			_listenThread = new Thread(new ThreadStart(this.Listen));
			// A foreground thread, so the process stays alive while it runs.
			_listenThread.IsBackground = false;
			_listenThread.Start();
		}


		public void Listen()
		{
			try
			{
				_tcpListener.Start();
				Log.Message("Waiting for a connection....secure = {0}", _bSecure.ToString());
			}
			catch (Exception tcpErr)
			{
				Log.Message("Failed to start listening on port {0} - {1}", _nPort, tcpErr.Message);
				return;
			}

			try
			{
				while (true)
				{
					// Blocks until a connection arrives. After Stop calls _tcpListener.Stop, this
					// call throws, the catch below logs it and the thread ends.
					Socket s = _tcpListener.AcceptSocket();
					PruneClients();
					Client c = new Client(s, _bSecure, _nDefaultKeyLen);
					lock(_Clients.SyncRoot)
					{
						_Clients.Add(c);
					}
					Log.Message("Connection accepted from {0} on local address {1}, session id is {2}.", s.RemoteEndPoint, s.LocalEndPoint, c.SessionId);
					c.Start();
					//needed for multiprocessors
					Thread.Sleep(0);
				}
			}
			catch (Exception ex)
			{
				Log.Message("Exception in Listen(): {0}", ex.ToString());
			}
		}


		public void Stop()
		{
			lock(_Clients.SyncRoot)
			{
				foreach(Client entry in _Clients)
				{
					entry.KillConnection();
				}
			}
			_tcpListener.Stop();

			if (_listenThread.IsAlive)
				_listenThread.Abort();
		}


		public static void PruneClients()
		{
			//remove clients not in use
            lock (_Clients.SyncRoot)
			{
				int nCount = _Clients.Count;
				// Walks backward so that RemoveAt shifts only entries already visited.
				for (int i = nCount - 1; i >= 0; i--)
				{
					Client c = (Client)_Clients[i];
					if (c == null || (c != null && !c.InUse))
					{
						_Clients.RemoveAt(i);
					}
				}
			}

			if (BuildSettings.IdleMillis == 0)
				return;

			//now remove clients that are idle too long
			//get current time
			long nTicks = DateTime.Now.Ticks;
			
            lock (_Clients.SyncRoot)
			{
				//recount
				int nCount = _Clients.Count;
				for (int i = nCount - 1; i >= 0; i--)
				{
					Client c = (Client)_Clients[i];					
					// Ticks are 100 ns each, so dividing by 10,000 gives milliseconds; a gap of
					// 25,000,000 ticks is 2,500 ms.
					long curr = (nTicks - c.LastMessageTicks)/10000;
					// Unlike the first pass, this pass also calls KillConnection before removing
					// the entry.
					if (c != null && (!c.InUse || curr > BuildSettings.IdleMillis))
					{
						Log.Message("Killing disconnected or idle client {0} - ({1})", 
							c.Name, 
							c.Ip);
						c.KillConnection();
						_Clients.RemoveAt(i);
					}
				}
			}
		}

		
		public bool Listening()
		{
			if (_listenThread.IsAlive)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		

	}
}
