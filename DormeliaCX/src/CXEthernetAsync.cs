using Dormelia.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace Dormelia.CX
{
	/// <summary>
	/// Owns one TCP socket for a single session; all state is guarded by SocketLock, and after
	/// Connect has been called once the object cannot connect again, because a closed socket is not
	/// reused.
	/// </summary>
	internal class CXEthernetAsync
	{
		// Define the Socket for communications
		private Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

		// Define the receive buffer
		private byte[] RXBuffer = new byte[10000];

		// Queue for receiving asynzchronous data
		private List<byte[]> RXList = new List<byte[]>();

		// Our sync object for locking the connection
		private object SocketLock = new object();

		// Semaphore toreceive the queued received data
		private ManualResetEvent RXSem = new ManualResetEvent(false);

		// Define time for keep alive transmit
		private System.Timers.Timer TXKeepAlive = new System.Timers.Timer();

		// Define time for keep alive receive
		private System.Timers.Timer RXKeepAlive = new System.Timers.Timer();

		// Some final state variables
		private bool connected = false;
		/// <summary>
		/// Set on the first Connect call even if that call fails, so a failed object must be
		/// replaced, not retried.
		/// </summary>
		private bool used = false;

		// Ido for debug
		private string id = Guid.NewGuid().ToString();

		// Interface for checking the connected state
		public bool IsConnected()
		{
			bool ret;
			lock (SocketLock)
			{
				ret = connected;
			}
			return ret;
		}
		public void Connect(IPEndPoint ip)
		{
			if(ip == null)
			{
				throw new CXException("CXEthernetAsync.Connect: Not a valid ip address.");
			}

			// If this connection was used once, throw an error
			if (used) throw new CXException("CXEthernetAsync.Connect: Connection already used.");
			// Checked and set outside SocketLock, so two threads calling Connect at the same time
			// could both get past the check.
			used = true;

			// Now we have to lock the connection
			lock (SocketLock)
			{
				// Try connection to the server
				try
				{
					// Remember inner state
					connected = true;

					// Setup the socket
					client.ReceiveTimeout = 5000;
					// A blocking Send that stalls for 5 s throws, and TransmittData turns that
					// into a CXException.
					client.SendTimeout = 5000;
					client.NoDelay = true;

					// Setup the connection
					client.Connect(ip);

					// Print the debug info
					SRDebug.DebugPrint(1, "Connected({0}):", id);

					// Clear the queue of unread data and the semaphore
					RXList.Clear();
					// Drops data and signals left over from before the connect, so ReceiveData
					// cannot return stale bytes.
					RXSem.Reset();

					// Start the receiving async engine
					client.BeginReceive(RXBuffer, 0, RXBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), this);

					// Setup the keepAlive sender
					TXKeepAlive.AutoReset = false;
					// One-shot timer; it is restarted after every successful send, so a keep-alive
					// byte goes out only after 1 s with no transmit.
					TXKeepAlive.Interval = 1000;
					TXKeepAlive.Elapsed += this.SendKeepAlive;
					TXKeepAlive.Start();

					// Setup the keepAlive watch dof
					RXKeepAlive.AutoReset = false;
					// Receive watchdog: if nothing arrives for 5 s the connection is closed. It
					// depends on the device answering or sending its own keep-alive bytes at least
					// this often.
					RXKeepAlive.Interval = 5000;
					RXKeepAlive.Elapsed += this.ReceiveKeepAlive;
					RXKeepAlive.Start();
				}
				catch (SocketException e)
				{
					// Anny errors we disconnect the connection
					LockedDisconnect();

					// ..and try to throw the appropriate exception
					throw new CXException("CXEthernetAsync.Connect: Unable to connect to device, {0}.", e.Message);
				}
			}
		}
		public void Disconnect()
		{
			// Lock connection and disconnect
			lock (SocketLock)
			{
				// Safe to call repeatedly; LockedDisconnect does nothing once connected is false.
				LockedDisconnect();
			}
		}
		public int TransmittData(byte[] Data, int count)
		{
			int ret = 0;

			// Lock connection..
			lock (SocketLock)
			{
				// Check if device is connected
				if (!connected) throw new CXException("CXEthernetAsync.TransmittData: Device not connected.");

				// Try to transmitt the data
				try
				{
					// Start sending data
					ret = client.Send(Data, count, SocketFlags.None);

					// Restart the keep alive
					TXKeepAlive.Stop();
					// Stop then Start restarts the full 1 s interval, so regular traffic holds
					// back the keep-alive byte.
					TXKeepAlive.Start();
				}
				catch (Exception e)
				{
					// Any error causes an exception
					throw new CXException("CXEthernetAsync.TransmittData: Unable to transmitt data, {0}.", e.Message);
				}
			}

			// Return the number of bytes send
			return ret;
		}
		/// <summary>
		/// Blocks until at least one chunk is queued, then returns every queued chunk joined into
		/// one array. Message boundaries are not kept, so callers must frame the stream themselves.
		/// </summary>
		public byte[] ReceiveData()
		{
			// Receive must block until some data is there
			while (true)
			{
				// Lock the connection
				lock (SocketLock)
				{
					// Check if device is connected
					if (!connected) throw new CXException("CXEthernetAsync.ReceiveData: Device not connected.");

					// Check whether there is useful data in the queue
					if(RXList.Count != 0)
					{
						// Dequeue to packets into a byte array
						var ret = DeQueueReceiveData();

						// Reset the queue and the flags
						RXSem.Reset();
						// The semaphore is reset while the lock is held, so a chunk added later
						// sets it again and is not lost.
						RXList.Clear();

						// Return the data
						return ret;
					}
				}

				// Wait for data with a timeout in order to avoid deadlocks
				if(!RXSem.WaitOne(5000, false)) throw new CXException("CXEthernetAsync.ReceiveData: Timeout waiting for data.");
			}
		}
		/// <summary>
		/// Returns the number of queued chunks, not bytes.
		/// </summary>
		public int ReceiveAvailable()
		{
			int ret = 0;

			// Lock the connection
			lock (SocketLock)
			{
				// Check if device is connected
				if (!connected) throw new CXException("CXEthernetAsync.ReceiveAvailable: Device not connected.");

				// Return the size of what we have received
				ret = RXList.Count;
			}

			// Return the data
			return ret;
		}

		private void ThreadDisconnect(String name)
		{
			// disconnects the device..
			try
			{
				// Lock connection and disconnect
				LockedDisconnect();
			}

			// ..and try to catch any thrown exception
			catch (Exception ex)
			{
				// Distinguish SocketExceptions and othes and give meaningfull debug infos
				if (ex is SocketException)
				{
					// Convert the exception
					SocketException socketEx = (SocketException)ex;

					// Print debug infos
					SRDebug.DebugPrint(1, "{0}.ThreadDisconnect({1}): SocketException({2}): {3}",
						name, id, socketEx.NativeErrorCode, socketEx.ToString());
				}
				else
				{
					// Print debug infos
					SRDebug.DebugPrint(1, "{0}.ThreadDisconnect({1}): Exception: {2}", name, id, ex.ToString());
				}
			}
		}
		/// <summary>
		/// Must be called with SocketLock held. Stopping both timers first keeps their callbacks
		/// from touching a closed socket. Linger off makes Close return without waiting for unsent
		/// data.
		/// </summary>
		private void LockedDisconnect()
		{
			// First decide, if we are connected at all
			if (connected)
			{
				// Remember inner state
				RXKeepAlive.Stop();
				TXKeepAlive.Stop();
				connected = false;

				// Configure soket; a socket that never connected is not shut down, and it is
				// closed even when Shutdown throws
				client.LingerState = new LingerOption(false, 0);
				try
				{
					if (client.Connected) client.Shutdown(SocketShutdown.Both);
				}
				finally
				{
					client.Close();
				}
			}
		}
		/// <summary>
		/// Joins the chunks in arrival order; for chunks of 3 and 5 bytes the result is 8 bytes. It
		/// does not clear RXList.
		/// </summary>
		private byte[] DeQueueReceiveData()
		{
			// Create byte array to return the received data
			byte[] ret = new byte[0];

			// Cound the whole number of bytes
			int Index = 0;
			for (int i = 0; i < RXList.Count; i++)
			{
				// Increment number of bytes
				Index += RXList[i].Length;
			}

			// resize the returned byte
			Array.Resize(ref ret, Index);
			
			// Copy the data into a byte array
			Index = 0;
			for (int i = 0; i < RXList.Count; i++)
			{
				Array.Copy(RXList[i], 0, ret, Index, RXList[i].Length);
				Index += RXList[i].Length;
			}
			
			// Exit nicely
			return ret;
		}
		private void ReceiveKeepAlive(object sender, ElapsedEventArgs e)
		{
			// Lock the connection and call disconnect
			lock (SocketLock)
			{
				// The watchdog fired because no data arrived for 5 s, so the link is treated as
				// dead.
				ThreadDisconnect("ReceiveKeepAlive");
			}
		}
		private void SendKeepAlive(object sender, ElapsedEventArgs e)
		{
			// Runs on a timer thread. Because AutoReset is off, the next tick is armed only after
			// a successful send, so a failed send stops the keep-alives.
			lock (SocketLock)
			{
				// Check if device still connected
				if (connected)
				{
					// Try to transmitt the keep alive
					try
					{
						// Print debug info..
						SRDebug.DebugPrint(1, "SendKeepAlive({0}):", id);

						// Start sending keep alive
						client.Send(new byte[] { CXFramer.CXFrameEncoder.ALIVE_BYTE });

						// Setup the timer again
						TXKeepAlive.Start();
					}
					catch (Exception ex)
					{
						// Distinguish SocketExceptions and othes and give meaningfull debug infos
						if (ex is SocketException)
						{
							// Convert the exception
							SocketException socketEx = (SocketException)ex;

							// Print debug infos
							SRDebug.DebugPrint(1, "SendKeepAlive({0}): SocketException({1}): {2}",
								id, socketEx.NativeErrorCode, socketEx.ToString());
						}
						else
						{
							// Print debug infos
							SRDebug.DebugPrint(1, "SendKeepAlive({0}): Exception: {1}", id, ex.ToString());
						}

						// Any error causes disconnect
						ThreadDisconnect("SendKeepAlive");
					}
				}
			}
		}
		/// <summary>
		/// Static and reached through AsyncState, so the instance is recovered from the async
		/// result. After a disconnect the pending receive ends with an exception or is skipped by
		/// the connected check.
		/// </summary>
		private static void ReceiveCallback(IAsyncResult ar)
		{
			// Get the connection object
			if (ar == null) return;
			CXEthernetAsync This = ar.AsyncState as CXEthernetAsync;
			if (This == null) return;

			// Lock the connection
			lock (This.SocketLock)
			{
				// Check if device is connected
				if (This.connected)
				{
					// Try receiving data
					try
					{
						// Retrieve the bytes received
						int bytesRead = This.client.EndReceive(ar);
						// A zero byte count means the peer closed the connection; no new receive
						// is started, and the watchdog later disconnects.
						SRDebug.DebugPrint(1, "ReceiveCallback bytesRead={0}", bytesRead);

						// Append the received data to the buffer
						if (bytesRead > 0)
						{
							// Data was read from the socket.Store it in the list
							Array.Resize(ref This.RXBuffer, bytesRead);
							// The trimmed buffer itself is queued and a new one is allocated
							// below, so queued chunks are never overwritten by the next receive.
							This.RXList.Add(This.RXBuffer);

							// Signal a connection here
							This.RXSem.Set();

							// Allocate a new buffer
							This.RXBuffer = new byte[10000];

							// Restart the watchdog
							This.RXKeepAlive.Stop();
							// Any received data, keep-alive bytes included, restarts the 5 s
							// watchdog.
							This.RXKeepAlive.Start();

							// Start receiving the next data block
							This.client.BeginReceive(This.RXBuffer, 0, This.RXBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), ar.AsyncState);
						}
					}
					catch (Exception ex)
					{
						// Distinguish SocketExceptions and others for meaningfull debug prints
						if (ex is SocketException)
						{
							// Convert the exception
							SocketException socketEx = (SocketException)ex;

							// Print debug infos
							SRDebug.DebugPrint(1, "ReceiveCallback({0}): SocketException({1}): {2}",
								This.id, socketEx.NativeErrorCode, socketEx.ToString());
						}
						else if (ex is ObjectDisposedException)
						{
							// Print debug infos
							SRDebug.DebugPrint(1, "ReceiveCallback({0}): ObjectDisposedException", This.id);
						}
						else
						{
							// Print debug infos
							SRDebug.DebugPrint(1, "ReceiveCallback({0}): Exception: {1}", This.id, ex.ToString());
						}

						// Any error causes disconnect
						This.ThreadDisconnect("ReceiveCallback");
					}
				}
			}
		}
	}
}
