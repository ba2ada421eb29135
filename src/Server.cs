/*
 * Runs a Windows Forms window that hosts a TCP command server for a set of disc changers reached
 * through VAIOChgr. On load it probes the attached changers into a physical map and keeps a
 * separate, stored virtual map in the CQServer config. It then listens on the configured port and
 * serves one client at a time. Each received text command is decoded by ProcessClientCommands, and
 * the reply string is sent back. The client socket, receive buffer, reply and both maps live in
 * static fields shared by the UI thread and the accept callback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using VAIOChanger;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Drawing;

namespace TCPServer
{
	public class ServerControl : Form
	{
        #region VS Generated Code

        private Container components = null;
		private Label label1;
		private Label label2;
		public Button button1;
		public Button button2;
		public ListBox serverlog;
		public MaskedTextBox ipaddress;
		public MaskedTextBox port;
		private Button button3;
		private NotifyIcon notifyIcon1;

		/// <summary>
		/// Replaced in ServerControl_Load by a host address. The listener itself binds to
		/// IPAddress.Any, so this value only appears in log lines.
		/// </summary>
		internal static System.Net.IPAddress ip = new IPAddress(IPAddress.Loopback.GetAddressBytes());
		internal static Socket serverSocket;
		internal AsyncCallback callback;
		internal static TcpListener tcpServerListener;
		/// <summary>
		/// One receive buffer shared by every session, so at most 256 bytes of a command are read
		/// per Receive.
		/// </summary>
		internal static byte[] mybuff = new Byte[256];
		/// <summary>
		/// Passed by ref into ProcessClientCommands, which always overwrites it before OnConnect
		/// sends it.
		/// </summary>
		internal static string outmsg;
		/// <summary>
		/// Set by the accept callback and read by the Stop button to choose between disconnecting a
		/// client socket and closing the listener.
		/// </summary>
		internal static bool connected = false;
		/// <summary>
		/// Ten fixed 10-character entries, each "A" plus a 9-digit serial, so changer n's serial
		/// sits at index 1 + n*10; for example, changer 2 starts at 21.
		/// </summary>
		internal static string physicalmap = "";

        internal static CQServer config = new CQServer();
        /// <summary>
        /// Named system mutex taken in StartServer with a 2-second wait, so a second running copy
        /// fails to start.
        /// </summary>
        internal static Mutex mutex = new Mutex(false, "CQ VGPServer (c) 2008 telbetec");
        /// <summary>
        /// Values match the position of each "(XXX" block divided by 4 in the lookup string in
        /// ProcessClientCommands, so their order must not change.
        /// </summary>
        enum cmdhdr {REQ = 1, MNT = 2, STS = 3, MAP = 4,CHG = 5,STO = 6}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServerControl));
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.serverlog = new System.Windows.Forms.ListBox();
            this.ipaddress = new System.Windows.Forms.MaskedTextBox();
            this.port = new System.Windows.Forms.MaskedTextBox();
            this.button3 = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Location = new System.Drawing.Point(478, 151);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(90, 27);
            this.button1.TabIndex = 1;
            this.button1.Text = "Start Server";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button2.Location = new System.Drawing.Point(574, 151);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(90, 27);
            this.button2.TabIndex = 0;
            this.button2.Text = "Stop Server";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(8, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(86, 16);
            this.label1.TabIndex = 5;
            this.label1.Text = "Connect to IP";
            this.label1.Visible = false;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(8, 156);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(78, 16);
            this.label2.TabIndex = 3;
            this.label2.Text = "Server Port:";
            // 
            // serverlog
            // 
            this.serverlog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.serverlog.FormattingEnabled = true;
            this.serverlog.HorizontalScrollbar = true;
            this.serverlog.Location = new System.Drawing.Point(11, 13);
            this.serverlog.Name = "serverlog";
            this.serverlog.Size = new System.Drawing.Size(655, 108);
            this.serverlog.TabIndex = 6;
            // 
            // ipaddress
            // 
            this.ipaddress.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ipaddress.Location = new System.Drawing.Point(137, 104);
            this.ipaddress.Mask = "000.000.000.000";
            this.ipaddress.Name = "ipaddress";
            this.ipaddress.Size = new System.Drawing.Size(10, 22);
            this.ipaddress.TabIndex = 2;
            this.ipaddress.Visible = false;
            // 
            // port
            // 
            this.port.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.port.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.port.Location = new System.Drawing.Point(89, 153);
            this.port.Mask = "0000";
            this.port.Name = "port";
            this.port.Size = new System.Drawing.Size(46, 22);
            this.port.TabIndex = 8;
            this.port.ValidatingType = typeof(int);
            // 
            // button3
            // 
            this.button3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button3.Location = new System.Drawing.Point(340, 151);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(119, 27);
            this.button3.TabIndex = 9;
            this.button3.Text = "Reset Changer Maps";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "CQ VGPServer (c) telbetec 2008";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // ServerControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(679, 187);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.port);
            this.Controls.Add(this.ipaddress);
            this.Controls.Add(this.serverlog);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.MinimumSize = new System.Drawing.Size(500, 180);
            this.Name = "ServerControl";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "CQVGPServer  (c) 2008 telbetec - Release 1.0";
            this.Resize += new System.EventHandler(this.ServerControl_Resize);
            this.Load += new System.EventHandler(this.ServerControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		public ServerControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Saves the port text before starting, so a port typed here is used again on the next
		/// load.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			config.port = this.port.Text;
			config.Save();

			if (!StartServer(ip, int.Parse(port.Text)))
			{
				serverlog.Items.Add(DateTime.Today.ToString() + ": Unable to start server.");
				this.Refresh();
			}
			else
			{
				this.button1.Hide();
				this.button2.Show();
			}
		}

		/// <summary>
		/// Uses a client disconnect when a session is active and otherwise closes the listening
		/// socket. It then waits 2 seconds, closes the form and finally releases the
		/// single-instance mutex.
		/// </summary>
		private void button2_Click(object sender, EventArgs e)
		{
			notifyIcon1.Visible = false; // else Mono's finalizer hangs in X at exit with the icon still shown
            if (connected == true)
            {
                serverlog.Items.Add(DateTime.Today.ToString() + ": Stopping server.");
                serverlog.Refresh();
                serverSocket.Disconnect(false);
                connected = false;
                Thread.Sleep(2000);
                this.Close();
            }
            else
            {
                serverlog.Items.Add(DateTime.Today.ToString() + ": Stopping server.");
                serverlog.Refresh();
                serverSocket.Close();
                connected = false;
                Thread.Sleep(2000);
                this.Close();
            }
            mutex.ReleaseMutex();
		}

		/// <summary>
		/// Runs once when the window opens: it picks an address, reloads config, builds the
		/// physical map and starts the server. It ends minimized, which the Resize handler turns
		/// into hiding in the tray.
		/// </summary>
		private void ServerControl_Load(object sender, EventArgs e)
		{
			// Get first IP V4 Address
			foreach (IPAddress addr in Dns.GetHostAddresses(Dns.GetHostName()))
			{
				ip = addr;
				// Keeps the first address whose text has a dot and no colon, i.e. IPv4. If there
				// is none, ip is left at the last address returned.
				if (ip.ToString().IndexOf(".") > 0 && ip.ToString().IndexOf(":") < 0)
				{
					break;
				}
			}

			config.Reload();
			this.port.Text = config.port;
			connected = false;
			this.button1.Show();
			this.button2.Hide();

			// Startup initializataion

			string chgrstr = "";
			IntPtr chgrhandle = new System.IntPtr();

            // All-zero template; it is also compared with the stored map below to detect that no
            // virtual map has been saved yet.
            string newphysical ="A000000000A000000000A000000000A000000000A000000000A000000000A000000000A000000000A000000000A000000000";
			physicalmap = newphysical;

			int ret = 0;
			// Probes changers 0 to 8 only, so entry 9 of the physical map stays zero. InitChanger
			// returning 0 means a handle was opened and must be closed.
			for (int chgr = 0; chgr <= 8; chgr++)
			{
				ret = VAIOChgr.InitChanger(chgr, out chgrstr, out chgrhandle);
                if (ret == 0)
                    VAIOChgr.CloseHandle(chgrhandle);
                if (chgrstr == "000000000")
					break; // no more changers attached
				// Keeps the leading "A" of entry chgr and swaps in its 9 characters. For chgr = 1
				// it keeps indices 0–10, inserts the serial, and resumes at index 20.
				physicalmap = physicalmap.Substring(0, 1 + (chgr * 10)) + chgrstr + physicalmap.Substring(10 + (chgr * 10));
			}
			// Use the physical map as virtual map while no virtual map is stored, else keep the stored one
			if (newphysical == config.changermap)
			{
				config.changermap = physicalmap;
				newphysical = physicalmap;
				config.Save();
				config.Reload();
			}
			else
			{
				newphysical = config.changermap;
			}
			this.serverlog.Items.Add(DateTime.Today.ToString() + ": Physical Changer Map: " + physicalmap + ".");
			this.serverlog.Items.Add(DateTime.Today.ToString() + ": Virtual Changer Map: " + newphysical + ".");

			// Start the server
			config.port = this.port.Text;
			config.Save();

			if (!StartServer(ip, int.Parse(port.Text)))
			{
				serverlog.Items.Add(DateTime.Today.ToString() + ": Unable to start server.");
				this.Refresh();
			}
			else
			{

				this.button1.Hide();
				this.button2.Show();
			}
            this.WindowState = FormWindowState.Minimized;

		}

		/// <summary>
		/// The first try re-arms an existing listener. On the first call tcpServerListener is still
		/// null, so Start throws and the second try creates one. callback is assigned before that
		/// throw, which is why the second try can hand it to BeginAcceptSocket.
		/// </summary>
		internal bool StartServer(IPAddress ip, int port)
		{
            // A false result also closes the form.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(2), false))
            {
                MessageBox.Show("Only one instance of CQ VGPServer is allowed.");
                Close();
                return false;
            }
			try
			{
				connected = false;
				callback = new AsyncCallback(this.OnConnect);
				tcpServerListener.Start();
				serverSocket = tcpServerListener.Server;
				tcpServerListener.BeginAcceptSocket(callback, serverSocket);
				this.serverlog.Items.Add(DateTime.Today.ToString() + ": Retarting server at IP = " + ip.ToString() + ", Port = " + port.ToString());
				return true;
			}
			catch
			{
				connected = false;
			}
			try
			{
				tcpServerListener = new TcpListener(IPAddress.Any, port);
				tcpServerListener.Start();
				serverSocket = tcpServerListener.Server;
				outmsg = "Startup Message to client";
				tcpServerListener.BeginAcceptSocket(callback, serverSocket);
				this.serverlog.Items.Add(DateTime.Today.ToString() + ": Starting server at IP = " + ip.ToString() + ", Port = " + port.ToString());
				return true;
			}
			catch (Exception)
			{
				connected = false;
				return false;
			}

		}

		/// <summary>
		/// Returns the entry index holding that serial, or -1 if it is absent. For example,
		/// "A"+serial found at index 30 gives changer 3.
		/// </summary>
		internal static int GetChgrFromSerial(string serial, string map)
		{
			int index = map.IndexOf("A" + serial);
			return index < 0 ? index : index / 10;
		}

		/// <summary>
		/// Throws if chgr is outside 0–9, because the map is 100 characters long.
		/// </summary>
		internal static string GetSerialFromChgr(int chgr, string map)
		{
			return (map.Substring(1 + chgr * 10, 9));
		}

		/// <summary>
		/// Parses a command of the form "(XXX…)" and writes the reply to outmsg. A message shorter
		/// than 4 characters makes Substring throw, which OnConnect catches and treats as the end
		/// of the session.
		/// </summary>
		internal void ProcessClientCommands(string inmsg, ref string outmsg)
		{
			string cmd = inmsg.Substring(0, 4);
			string chgrphysical = "000000000";
			string chgrmap = "";
			string newmap = "000000000";
			IntPtr currenthandle = new System.IntPtr();

			bool full = false;
			// "(MNT" is found at index 8, giving 2 = MNT. An unknown header gives -1 / 4 = 0,
			// which matches no case and falls to default.
			cmdhdr commandcode = (cmdhdr)("(---(REQ(MNT(STS(MAP(CHG(STO".IndexOf(cmd) / 4);
			int changer = 0;
			int ret = 0;
			int slot = 0;
			int timer = 0;
			int serialno = 0;
			int tempchgr = 0;
			outmsg = "(ERRerr)";
			config.Reload();
			chgrmap = config.changermap; 
			
			switch (commandcode)
			{
				case cmdhdr.REQ:
					// Validate the server is active by sending a simple echo reply
					outmsg = "(SVRok)";
					break;
				case cmdhdr.MNT:
					// Mount the specified disc - this one is very involved
					outmsg = "(ERRcmd)";
					// Normal form "(MNTcsss)", for example "(MNT3042)": virtual changer 3, slot
					// 42.
					if ((inmsg.Length != 9) && (inmsg.Length != 18))
						break;
					if (inmsg.Substring(4, 1) == "A")
					{
						// Serial number based destination command
						if (int.TryParse(inmsg.Substring(5, 9), out serialno) == false)
							break;
						if (int.TryParse(inmsg.Substring(14, 3), out slot) == false)
							break;
						if ((slot > 199) || (slot < 0))
							break;

						// Serial-addressed mounts look the serial up directly in the physical map,
						// skipping the virtual map.
						tempchgr = GetChgrFromSerial(inmsg.Substring(5, 9), physicalmap);
						
						if (tempchgr < 0)
							break;
						changer = tempchgr;
					}
					else
					{
						// Normal changer
						if (int.TryParse(inmsg.Substring(4, 1), out changer) == false)
							break;
						if ((changer > 9) || (changer < 0))
							break;
						if (int.TryParse(inmsg.Substring(5, 3), out slot) == false)
							break;
						if ((slot > 199) || (slot < 0))
							break;
						// Client changer numbers are virtual. The serial stored at that virtual
						// entry is looked up in the physical map to get the real changer index.
						chgrphysical = GetSerialFromChgr(changer, config.changermap);
						// Convert to physical changer
						changer = GetChgrFromSerial(chgrphysical, physicalmap);
						if (changer < 0)
							break;
					}

					outmsg = "(MNTfailed)";
					// Drive 0 is always used. A negative return leaves the reply "(MNTfailed)",
					// and success waits 2 seconds before replying.
					ret = VAIOChgr.MountDisc(changer, 0, slot);
					if (ret < 0)
						break;
					Thread.Sleep(2000);
					outmsg = "(MNTok)";
					break;

				case cmdhdr.STS:
					// Status checking
					outmsg = "(ERRcmd)";
					if (inmsg.Length != 6)
						break;
					if (int.TryParse(inmsg.Substring(4, 1), out changer) == false)
						break;
					if ((changer > 9) | (changer < 0))
						break;

					// Format "(STSc)". After translation the reply carries the physical changer
					// number, not the one the client sent.
					outmsg = "(STS" + changer.ToString() + "Err)";
					chgrphysical = GetSerialFromChgr(changer, chgrmap);
					
					changer = GetChgrFromSerial(chgrphysical, physicalmap);
					if ((changer > 9) | (changer < 0))
						break;

					ret = VAIOChgr.GetDriveStatus(changer, 0, ref full, ref slot);
					if (ret < 0)
						break;

					// The slot is padded to 3 digits, for example "(STS1007)"; "Null" means the
					// drive is empty.
					outmsg = full ? "(STS" + changer.ToString() + slot.ToString().PadLeft(3, '0') + ")" : "(STS" + changer.ToString() + "Null)";
					break;
				case cmdhdr.MAP:
					// Set new changer map
					outmsg = "(ERRcmd)";
					// Expects "(MAP" + changer digit + "A" + 9-digit serial + ")", i.e. 16
					// characters. The serial replaces that changer's entry in the stored virtual
					// map.
					if (inmsg.Length != 4 +1 +1 +9 +1)
						break;
					// Check device wildcard
					if (inmsg.Substring(5, 1) != "A")
						break;

					// Check changer number
					if (int.TryParse(inmsg.Substring(4, 1), out changer) == false)
						break;
					if ((changer > 9) | (changer < 0))
						break;
					chgrphysical = inmsg.Substring(6, 9);
					newmap = chgrmap.Substring(0,1+ changer * 10) + chgrphysical +  chgrmap.Substring(10+ changer * 10);
					config.changermap = newmap;
					config.Save();

					// Determine corresponding physical changer and get its serial number
					changer = GetChgrFromSerial(chgrphysical, physicalmap);
					// If the serial is not in the physical map, changer is -1 here. "(MAPset)"
					// reports that the probe found no changer, while the mapping is saved either
					// way.
					ret = VAIOChgr.InitChanger(changer, out chgrphysical, out currenthandle);
					// Changer not found
					if (chgrphysical == "000000000")
					{
						outmsg = "(MAPset)";
					}
					else
					{
						outmsg = "(MAPok)";
					}
                    if (ret == 0)
					    VAIOChgr.CloseHandle(currenthandle);
					break;
				case cmdhdr.CHG:
					// Return mapping of changer
					outmsg = "(ERRcmd)";
					if (inmsg.Length != 7)
						break;
					// "(CHGcP)" probes physical changer c directly; "(CHGcM)" reads entry c of the
					// stored virtual map.
					if ((inmsg.Substring(5, 1) != "P") && (inmsg.Substring(5, 1) != "M"))
						break;
					if (int.TryParse(inmsg.Substring(4, 1), out changer) == false)
						break;
					if ((changer > 9) | (changer < 0))
						break;
					if (inmsg.Substring(5, 1) == "P")
					{
						ret = VAIOChgr.InitChanger(changer, out chgrphysical, out currenthandle);
						if (chgrphysical == "000000000")
						    outmsg = "(CHG" + changer.ToString() + "Err)";
							
						else
							outmsg = "(CHG" + changer.ToString() + "A" + chgrphysical + ")";
					}
					else
					{
						chgrphysical = GetSerialFromChgr(changer, chgrmap);
                        outmsg = "(CHG" + changer.ToString() + "A" + chgrphysical + ")";
					}
                    if (ret == 0)
					    VAIOChgr.CloseHandle(currenthandle);
					break;
				case cmdhdr.STO:
					// Change disc timeout
					outmsg = "(ERRcmd)";
					// "(STOnn)", with nn from 00 to 99, is stored as the config timeout.
					if (inmsg.Length != 4 + 3)
						break;
					if (int.TryParse(inmsg.Substring(4, 2), out timer) == false)
						break;
					if ((timer > 99) | (timer < 0))
						break;
					config.timeout = timer;
					config.Save();
					outmsg = "(STOset)";
					break;
				default:
					outmsg = "(ERRcmd)";
					break;
			}

		}
		// Client connection acceptance and processing
		internal void OnConnect(IAsyncResult ar)
		{
			// Create buffer to receive the Data from the Client
			ASCIIEncoding enc = new ASCIIEncoding();


			// Runs on a thread-pool thread. AsyncState is the listening socket, and EndAccept
			// replaces serverSocket with the client socket for the session.
			serverSocket = (Socket)ar.AsyncState;
			while (true)
			{
				try
				{
					serverSocket = serverSocket.EndAccept(ar);
				}
				catch
				{
					connected = false;
				}

				if (serverSocket.Connected)
				{
					connected = true;

					int i;
					while (connected == true)
					{
						try
						{
							// Refilling with spaces lets Trim strip whatever a longer earlier
							// command left in the shared buffer.
							for (i = 0; i < 256; i++)
							{
								mybuff[i] = 0x20;
							}
							// One Receive is treated as one whole command, and one reply is sent
							// per Receive. Any exception, including a failed parse path, ends the
							// session.
							serverSocket.Receive(mybuff);
							ProcessClientCommands(enc.GetString(mybuff).Trim(), ref outmsg);
							serverSocket.Send(enc.GetBytes(outmsg));
						}
                            
						catch (Exception e)
						{
							System.Console.WriteLine(e.StackTrace);
							connected = false;
							break;
						}
					}
				}
				else
				{
					connected = false;
				}

                
				// After a session ends, the client socket is dropped and a new accept is armed on
				// the listener, so the server keeps serving clients one after another.
				if (connected == false & serverSocket != null)
				{
					try
					{
						try
						{
							serverSocket.Disconnect(true); // Done Listening for now
						}
						catch (SocketException)
						{
							// the client reset the connection: accept the next one all the same
						}
						serverSocket = tcpServerListener.Server;
						tcpServerListener.BeginAcceptSocket(callback, serverSocket);
						break; // the next client is served by the callback just armed: Mono's Disconnect(true) on the listener would not end this loop
					}
					catch
					{
						break;
					}

				}

			}
		}

		/// <summary>
		/// Re-probes the changers like ServerControl_Load does, but always overwrites both the
		/// stored virtual map and physicalmap with the result.
		/// </summary>
		private void button3_Click(object sender, EventArgs e)
		{
			// Reset the virtual changer map to the physical changer map
			string chgrstr = "";
			int ret = -1;
			IntPtr chgrhandle = new System.IntPtr();

			string newphysical = "A000000000" + "A000000000" + "A000000000" +
								 "A000000000" + "A000000000" + "A000000000" +
								 "A000000000" + "A000000000" + "A000000000" +
								 "A000000000";
			// Get physical changer map
			for (int chgr = 0; chgr <= 8; chgr++)
			{
				// See if changer is here
				ret = VAIOChgr.InitChanger(chgr, out chgrstr, out chgrhandle);
                if(ret==0)
                    VAIOChgr.CloseHandle(chgrhandle);
                if (chgrstr == "000000000")
					break; // no more changers attached
				newphysical = newphysical.Substring(0, 1 + (chgr * 10)) + chgrstr + newphysical.Substring(10 + (chgr * 10));
			}

			if(ret==0)
				VAIOChgr.CloseHandle(chgrhandle);

			config.Reload();
			config.changermap = newphysical;
			config.Save();
			physicalmap = newphysical;
			this.serverlog.Items.Add(DateTime.Today.ToString() + ": Virtual = Physical Changer Map: " + newphysical + ".");
		}

		/// <summary>
		/// Minimizing hides the window so that it is reachable only through the tray icon.
		/// </summary>
		private void ServerControl_Resize(object sender, EventArgs e)
		{
			if (FormWindowState.Minimized == this.WindowState)
			{
				this.Hide();
			}
		}

		/// <summary>
		/// Double-clicking the tray icon brings the hidden window back in normal state.
		/// </summary>
		private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			this.Show();
			this.WindowState = FormWindowState.Normal;

		}

	}
	// Server code to setup server related activities
	public class Server
	{

		internal static StreamWriter serverStreamWriter;
		internal static StreamReader serverStreamReader;
		internal static Socket serverSocket;
		/// <summary>
		/// Created as a static field, so the form exists before Main runs.
		/// </summary>
		internal static ServerControl servercontrol = new ServerControl();
        internal static CQServer config = new CQServer();

		/// <summary>
		/// An optional "/port n" pair saves the port through config before the form starts, and
		/// ServerControl_Load reloads config before reading the port. The loop stops one short of
		/// the end, so every "/port" checked has a following value.
		/// </summary>
		public static void Main(string[] args)
		{
			int newserverport = 0;
			for (int i = 0; i < args.Length - 1; i++)
			{
				if (args[i].ToLower() == "/port" && int.TryParse(args[i + 1], out newserverport))
				{
					config.Reload();
					config.port = newserverport.ToString();
					config.changermap = config.changermap; // Mono saves a setting left at its default as empty
					config.Save();
				}
			}
            Application.Run(servercontrol);
		}
	}

}
