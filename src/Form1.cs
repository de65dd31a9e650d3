/*
 * Collects SDP-RIP diagnostic data into a Report folder beside SDP-RIP.exe, zips it next to this
 * tool, then exits. The Start click drives a fixed sequence: Init finds the RIP folder, empties
 * Report and extracts the zip library; the copy steps fill Report; ShowDirectory and ShowStatus
 * write text reports; StartZIP archives and cleans up. AppPath, RipPath and WorkPath are the
 * shared state, and the current directory set by Init is what the dir commands list. Copy and
 * report failures are mostly swallowed, so the zip contains whatever could be gathered.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Management;	//for C:\Windows\Microsoft.NET\Framework\v2.0.50727\System.Management.dll
using System.Threading;		//CurrentUICulture
using Microsoft.Win32;		//for loacl machine registry

using ICSharpCode.SharpZipLib.Zip;	//ZIP

namespace SDPRIP_Report
{
	public partial class Form1 : Form
	{
		public Form1()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}

		/// <summary>
		/// Probes write access to the tool's own folder by creating and deleting a scratch file; if
		/// that fails, Start is disabled, since the zip and extracted library are written there.
		/// </summary>
		void Form1_Load(object sender, EventArgs e)
		{
			AppPath = AppDomain.CurrentDomain.BaseDirectory;
			try
			{
				using(StreamWriter w = new StreamWriter(new FileStream(AppPath+"tmp",FileMode.Create,FileAccess.Write,FileShare.Write),Encoding.Default))
				{
					w.Close();
				}
				File.Delete(AppPath+"tmp");
			}
			catch //for System.UnauthorizedAccessException
			{
				this.button1.Enabled = false;
			}
			if(Thread.CurrentThread.CurrentUICulture.Name == "ja-JP") this.label1.Text = "SDP-RIPの診断レポートを作成します";
		}

		/// <summary>
		/// Extracts the embedded resource named ProductName plus "." plus the file name to dtFile,
		/// one byte at a time; any failure shows the message and ends the process.
		/// </summary>
		void GetResource(string dtFile)
		{
			try{
	  		Assembly myAssembly = Assembly.GetExecutingAssembly();
	  		string s1 = Path.GetFileName(dtFile);
	  		string resourceName = System.Windows.Forms.Application.ProductName + "." + s1;
	  		Stream s = myAssembly.GetManifestResourceStream(resourceName);
	  		FileStream ostrm;
	  		ostrm = new FileStream(dtFile, FileMode.OpenOrCreate, FileAccess.Write);
	  		int b;
	  		while((b=s.ReadByte())!=-1){ostrm.WriteByte((byte)b);}
	  		ostrm.Close();
	  		s.Close();
	 		}
	 		catch (Exception e) {MessageBox.Show(e.Message);System.Environment.Exit(0);}
		}

		void button1_Click(object sender, EventArgs e)
		{
			// Init must run first: it sets RipPath, WorkPath and the current directory that every
			// later step relies on.
			Init();
			//
			this.button1.Enabled = false;
			this.label1.Text = "Please waite ";
			this.Refresh();
			//
			CopySW();
			CopyEtc();
			ShowDirectory();
			ShowStatus();
			StartZIP();
			//
			Environment.Exit(0);
		}
		
		/// <summary>
		/// Archives WorkPath recursively with empty folders kept; Zip64 is used only when sizes
		/// need it.
		/// </summary>
		void StartZIP()
		{
			bool zipped = false;
			try
			{
				DateTime dtDate = DateTime.Now;
				string dtStr = dtDate.ToString("yyMMdd_HHmm");
				FastZip tZip = new FastZip();
				tZip.CreateEmptyDirectories = true;
				tZip.UseZip64 = UseZip64.Dynamic;
				string ms = " is created. \n Send it to customer support";
				if(Thread.CurrentThread.CurrentUICulture.Name == "ja-JP") ms= "が作成されました";
				string zipFile=AppPath+"SDP-RIP_"+dtStr+".zip";
				// The zip goes to AppPath rather than into WorkPath, so the archive never includes
				// itself. The name follows SDP-RIP_yyMMdd_HHmm.zip.
				tZip.CreateZip(zipFile,WorkPath,true,null);
				zipped = true;
				MessageBox.Show(zipFile + ms);
			}
			catch(Exception e) {MessageBox.Show(e.Message);}
			//
			try
			{
				// The Report folder is removed only once the zip is made, and the extracted library
				// always. Any failure here, such as a file still in use, is ignored.
				if(zipped) Directory.Delete(WorkPath,true);
				File.Delete(AppPath+"ICSharpCode.SharpZipLib.dll");
			}
			catch{}
		}

		/// <summary>
		/// Tool folder, taken from the base directory; ends with a separator, so names are appended
		/// directly.
		/// </summary>
		string AppPath;
		/// <summary>
		/// SDP-RIP install folder, always stored with a trailing backslash.
		/// </summary>
		string RipPath;
		/// <summary>
		/// Report folder under RipPath, without a trailing separator.
		/// </summary>
		string WorkPath;
		void Init()
		{
			//
			AppPath = AppDomain.CurrentDomain.BaseDirectory;
			RipPath = "";
			// The parent folder is checked second, so it wins when both folders contain
			// SDP-RIP.exe.
			if(File.Exists(AppPath+"SDP-RIP.exe")) RipPath = AppPath;
			if(File.Exists(AppPath+@"..\SDP-RIP.exe")) RipPath = AppPath+@"..\";
			if(RipPath=="")
			{
				string PP = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\SDP-RIP.exe";
  				RegistryKey Key = Registry.LocalMachine.OpenSubKey(PP);
				string SDPRIP;
				// A missing App Paths key leaves Key null; the resulting exception is caught and
				// SDPRIP becomes empty, so the dialog opens without a preset folder.
				try	{SDPRIP = (string)Key.GetValue("Path");}
	 			catch {SDPRIP = "";}
				//
				FolderBrowserDialog fd = new FolderBrowserDialog();
				fd.RootFolder = Environment.SpecialFolder.MyComputer;
				fd.ShowNewFolderButton = false;
				fd.Description = "Select SDP-RIP folder";
				if(SDPRIP != "") fd.SelectedPath = SDPRIP;
				// Repeats the dialog until the chosen folder holds SDP-RIP.exe; Cancel ends the
				// process.
				while(true)
				{
					if(fd.ShowDialog()==DialogResult.Cancel) Environment.Exit(0);
					RipPath = fd.SelectedPath + "\\";
					if(File.Exists(RipPath+"SDP-RIP.exe")) break;
				}
			}
			// The dir commands in ShowDirectory use relative paths, so they list this folder.
			Directory.SetCurrentDirectory(RipPath);
			//
			WorkPath = RipPath + "Report";
			try
			{
				// Deleting any earlier Report folder keeps old files out of the new zip.
				if(Directory.Exists(WorkPath)) Directory.Delete(WorkPath,true);
				Directory.CreateDirectory(WorkPath);
				//
				string tDll = System.IO.Path.Combine(AppPath, "ICSharpCode.SharpZipLib.dll");
				// The library must exist before StartZIP uses FastZip; StartZIP deletes it again
				// afterwards.
				if(!File.Exists(tDll))
				{
					GetResource(tDll);
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);
				Environment.Exit(0);
			}

		}

		///////////////////////////File copy SW directory////////////////
		void CopySW()
		{
			// SrcPath and DstPath both end with a separator, which _FileCopy's existence check
			// needs.
			string SrcPath,DstPath;
			SrcPath = RipPath+"SW\\";
			DstPath = WorkPath+"\\SW\\";
			Directory.CreateDirectory(DstPath);
			//
			_FolderCopy(SrcPath, DstPath, @"Config\Devices");
			label1.Text += "..";
			this.Refresh();
			_FolderCopy(SrcPath, DstPath, @"Config\Page Setups");
			_FolderCopy(SrcPath, DstPath, @"AI");
			label1.Text += "..";
			this.Refresh();
			//
			string[] fList = Directory.GetFiles(SrcPath+@"Config\");
			for(int i=0;i<fList.Length;i++)
			{
				string src = fList[i];
				string nm = Path.GetFileName(src);
				_FileCopy(SrcPath, DstPath, @"Config\"+nm);
			}
			_FolderCopy(SrcPath, DstPath, @"Page Features");
			_FolderCopy(SrcPath, DstPath, @"Sys");
			//
			_FileCopy(SrcPath, DstPath, @"LOGFILE");
			_FileCopy(SrcPath, DstPath, @"LOGFILE.OLD");
			_FileCopy(SrcPath, DstPath, @"DbgOut.log");
			_FileCopy(SrcPath, DstPath, @"version");
			_FileCopy(SrcPath, DstPath, @"FILEMAP.DAT");
			//
			_ReduceFileSize(DstPath+@"LOGFILE",2500000);
			_ReduceFileSize(DstPath+@"FILEMAP.DAT",2500000);
			label1.Text += "..";
			this.Refresh();
		}
		
		//Copy to Windows directory files
		void CopyEtc()
		{
			string DstPath = WorkPath+"\\";
			string ProFilesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles);
			// hls.log comes from a subfolder of the common program files folder.
			ProFilesPath = Path.Combine(ProFilesPath, @"Global Graphics Software\");
			_FileCopy(ProFilesPath, DstPath, "hls.log");
			// The folder above the System folder, where xitron33.ini is read.
			string SysPath = Environment.GetFolderPath(System.Environment.SpecialFolder.System)+@"\..\";
			_FileCopy(SysPath, DstPath, @"xitron33.ini");
			_FileCopy(RipPath, DstPath, @"ripmate.ini");
			label1.Text += "..";
			this.Refresh();
		}

		/// <summary>
		/// File Copy
		/// </summary>
		void _FileCopy(string src,string dst,string nm)
		{
			// The check concatenates src and nm, so src must end with a separator; a missing file
			// is skipped and copy errors, such as a locked file, are ignored, overwriting any
			// existing copy.
			if(!File.Exists(src+nm)) return;
			try {File.Copy(Path.Combine(src,nm),Path.Combine(dst,nm),true);}
			catch {}
		}
		/// <summary>
		/// Floder Copy
		/// </summary>
		void _FolderCopy(string src,string dst,string nm)
		{
			src = Path.Combine(src,nm);
			dst = Path.Combine(dst,nm);
			// A missing source folder is skipped; an error midway leaves a partial copy.
			if(!Directory.Exists(src)) return;
			try {CopyDirectory(src,dst,true);}catch{}
		}
		void _ReduceFileSize(string fn,long mSize)
		{
			if(!File.Exists(fn)) return;
			FileInfo fi = new FileInfo(fn);
			if(fi.Length<mSize) return;
			label1.Text += "..";
			this.Refresh();
			try
			{
				//Read all lines
				string[] textLine = File.ReadAllLines(fn, System.Text.Encoding.Default);
				label1.Text += "..";
				this.Refresh();
				//Decide start Position
				int startPos = 0;
				int tail = textLine.Length - 1;
				int size=0; 
				for(int i=tail;i>0;i--)
				{
					size += textLine[i].Length;
					if(size>mSize) {startPos=i; break;}
				}
				//Write after match position
				using(StreamWriter w = new StreamWriter(new FileStream(fn,FileMode.Create,FileAccess.Write,FileShare.Write),Encoding.Default))
				{
					for(int i=startPos;i<=tail;i++) {w.WriteLine(textLine[i]);}
					w.Close();
				}
			}
			catch(Exception){}
		}

		///////////////////////////////////////////////
		private static void CopyDirectory(string stSourcePath, string stDestPath, bool bOverwrite)
		{
			// A newly created destination gets the source folder's attributes and forces overwrite
			// mode, which is then passed down to every subfolder.
			if (!System.IO.Directory.Exists(stDestPath))
			{
				System.IO.Directory.CreateDirectory(stDestPath);
				System.IO.File.SetAttributes(stDestPath, System.IO.File.GetAttributes(stSourcePath));
				bOverwrite = true;
			}
			if (bOverwrite)
			{
				foreach (string stSourceFileName in System.IO.Directory.GetFiles(stSourcePath))
				{
					string stDestFileName = System.IO.Path.Combine(stDestPath, System.IO.Path.GetFileName(stSourceFileName));
					//ファイルをコピーする
					System.IO.File.Copy(stSourceFileName, stDestFileName, true);
				}
			}
			else
			{
				foreach (string stSourceFileName in System.IO.Directory.GetFiles(stSourcePath))
				{
					string stDestFileName = System.IO.Path.Combine(stDestPath, System.IO.Path.GetFileName(stSourceFileName));
					//同名ファイルが存在しない場合は、コピーする
					if (!System.IO.File.Exists(stDestFileName))
					{
						System.IO.File.Copy(stSourceFileName, stDestFileName, false);
					}
				}
			}
			//再帰を使用して、ディレクトリをコピーする
			foreach (string stSourceDirName in System.IO.Directory.GetDirectories(stSourcePath))
			{
				string stDestDirName = System.IO.Path.Combine(stDestPath, System.IO.Path.GetFileName(stSourceDirName));
				//ディレクトリのコピー（再帰を使用）
				CopyDirectory(stSourceDirName, stDestDirName, bOverwrite);
			}
		}
		//
		void ShowDirectory()
		{
			// Output of three listings, the RIP folder, SW and SW\fonts, joined in order; an
			// exception message is appended in place of any listing not reached.
			string rLine = "";
			try
			{
				System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo();
				p.FileName = "cmd";
				p.CreateNoWindow = true;
				p.UseShellExecute = false;
				p.RedirectStandardOutput = true;
				//
				p.Arguments = "/c dir";
				System.Diagnostics.Process f = System.Diagnostics.Process.Start(p);
				rLine += f.StandardOutput.ReadToEnd();
				f.Dispose();
				//
				p.Arguments = "/c dir SW";
				f = System.Diagnostics.Process.Start(p);
				rLine += f.StandardOutput.ReadToEnd();
				f.Dispose();
				//
				p.Arguments = "/c dir SW\\fonts";
				f = System.Diagnostics.Process.Start(p);
				rLine += f.StandardOutput.ReadToEnd();
				f.Dispose();
			}
			catch(Exception e){ rLine += e.Message;}
			_SaveFile(WorkPath+"\\Directory.txt",rLine);
			label1.Text += "..";
			this.Refresh();
		}
		void ShowStatus()
		{
			string CR = System.Environment.NewLine;
			string machineName = System.Environment.MachineName;
            		string userName = System.Environment.UserName;
            		string retLine=machineName+CR+userName+CR+CR;
			OperatingSystem os = System.Environment.OSVersion;
            		// Only the major and minor version numbers are recorded.
            		retLine += "OS:\t" + os.Version.Major.ToString() + "." + os.Version.Minor.ToString() + CR;
			try
			{
				retLine += CR+"Memory"+CR;
				ManagementClass mc1 = new ManagementClass("Win32_OperatingSystem");
				ManagementObjectCollection nc1 = mc1.GetInstances(); 
				foreach (ManagementObject m in nc1)
	            		{
					// WMI reports both memory values in kilobytes.
					retLine += "Total\t"+m["TotalVisibleMemorySize"]+CR;
					retLine += "Free\t"+m["FreePhysicalMemory"]+CR;
	              			m.Dispose();
	            		}
	            		//
				System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo();
				p.FileName = "cmd";
				p.CreateNoWindow = true;
				p.UseShellExecute = false;
				p.RedirectStandardOutput = true;
				p.Arguments = "/c ipconfig";
				System.Diagnostics.Process f = System.Diagnostics.Process.Start(p);
				retLine += f.StandardOutput.ReadToEnd() + CR;
				f.Dispose();
			}
			catch(Exception e)	{retLine += CR+e.Message+CR;}
			//
			try
			{
				EventLog[] logs = EventLog.GetEventLogs();
				foreach(EventLog l in logs)
				{
					// Only the Application and System logs are read; a blank line is still added
					// after every log.
					if(l.Log=="Application" || l.Log=="System")
					{
						retLine += l.Log+"\t"+l.Entries.Count.ToString()+" ------------------------------"+CR;
						retLine += "-- Date/Time \t\tIndex\tSource\tMessage"+CR;
						// Counts down the Error entries written, so at most the 100 newest errors
						// per log are listed, scanning from the last entry back.
						int i=100;
						for(int j=l.Entries.Count-1;j>=0;j--)
						{
						EventLogEntry le=l.Entries[j];
							if(le.EntryType.ToString()=="Error")
							{
								retLine += le.TimeGenerated.ToString()+"\t";
								retLine += le.Index+"\t";
								retLine += le.Source.ToString()+"\t";
								retLine += le.Message+CR;
								i--;
							}
							if(i<=0) break;
						}
					}
					retLine += CR;
				}
				retLine += CR+"Service ------------------------------"+CR;
				ServiceController[] services = ServiceController.GetServices();
				foreach (ServiceController sc in services) {
					// Lists only services that are running at this moment.
					if(sc.Status==ServiceControllerStatus.Running)
					{
						retLine += sc.ServiceName + CR;
					}
				}
			}
			catch(Exception e) {retLine += CR+e.Message+CR;}
			_SaveFile(WorkPath+"\\Status.txt",retLine);
			label1.Text += "..";
			this.Refresh();
		}
		///////////////////////////////////////////  Save file /
		void _SaveFile(string Fname,string Line)
		{
			try
			{
				StreamWriter w = null;
				using(w = new StreamWriter(new FileStream(Fname,FileMode.Create,FileAccess.Write,FileShare.Write),Encoding.Default))
				{
					w.Write(Line);
					w.Close();
				}
			}
			catch{}
		}
	}
}
