/*
 * Enrolls this PC with a remote help service using a ten-character code, then polls the service
 * for action keys and runs the matching PowerShell script from a fixed table, posting the output
 * back. ConnectAsync posts the code, keeps the returned device token, and starts a heartbeat loop
 * and a poll loop that share one CancellationTokenSource. The poll loop hands each action to
 * ExecuteAndReturn, which runs it through RunScript, or through RunScriptElevated for keys in
 * adminScripts, and reports through SendResult. StopAsync cancels the loops, posts a disconnect at
 * most once and clears the token; closing the form is routed through it while a token is held.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MoJoRemoteHelp
{
    public class MainForm : Form
    {
        /// <summary>
        /// The environment variable overrides the built-in base URL. Paths are appended to it
        /// as-is, so an override should not end with a slash.
        /// </summary>
        private static readonly string Api=Environment.GetEnvironmentVariable("REMOTE_HELP_API")??"https://app.obvitia.eu/api-v1";
        private const string Version="1.1.0";
        private TextBox codeBox, logBox;
        private Label statusLabel;
        private Button connectButton, stopButton;
        private CancellationTokenSource cts;
        /// <summary>
        /// Set once by StopAsync and never cleared here. It keeps the disconnect to a single
        /// request and lets FormClosing tell a first close from the second one it queues.
        /// </summary>
        private volatile bool disconnectSent;
        /// <summary>
        /// The limit is counted in characters and applies to both serializing and parsing. Action
        /// output is cut to 60000 characters before sending, so a result body stays well under it.
        /// </summary>
        private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=262144};
        /// <summary>
        /// Shared by every request. A request that runs past 30 seconds is cancelled and surfaces
        /// as TaskCanceledException, which PollLoop treats as a temporary error unless a stop was
        /// requested.
        /// </summary>
        private readonly HttpClient http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
        /// <summary>
        /// Acts as the allow-list: ExecuteAndReturn refuses any action key that is not a key here.
        /// Lookups ignore case.
        /// </summary>
        private readonly Dictionary<string,string> scripts=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys that run through RunScriptElevated and the UAC prompt; each one also has an entry
        /// in scripts. clear_temp_files is not listed, so it runs as the current user against that
        /// user's TEMP folder.
        /// </summary>
        private readonly HashSet<string> adminScripts=new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {"flush_dns","renew_dhcp","reset_print_spooler","sfc_scan","dism_restore_health","network_reset","windows_update_install"};
        /// <summary>
        /// An empty string means not connected. Both background loops check it on every pass and
        /// end once StopAsync clears it.
        /// </summary>
        private string deviceToken="";
        public MainForm()
        {
            Text="MoJo Remote Help"; Width=660; Height=590; MinimumSize=new System.Drawing.Size(560,520);
            StartPosition=FormStartPosition.CenterScreen;
            BackColor=System.Drawing.Color.FromArgb(6,17,31); ForeColor=System.Drawing.Color.White;
            Font=new System.Drawing.Font("Segoe UI",10f);
            BuildScripts(); BuildUi();
            // Set before any request can start, because requests only begin after the connect
            // button is clicked.
            System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MoJoRemoteHelp/1.1");
        }
        private void BuildUi()
        {
            var title=new Label{Text="MoJo Remote Help",Font=new System.Drawing.Font("Segoe UI",20f,System.Drawing.FontStyle.Bold),AutoSize=true,Left=24,Top=20};
            var sub=new Label{Text="Beveiligde technische hulp · Obvitia.eu · DALLANO",AutoSize=true,Left=27,Top=60,ForeColor=System.Drawing.Color.LightCyan};
            var step=new Label{Text="1. Start uw hulp op obvitia.eu/pc-hulp-ai\r\n2. Rond betaling en toestemming af\r\n3. Vul hieronder de eenmalige hulpcode in\r\nBeheerdersrechten worden pas gevraagd als een herstelactie ze echt nodig heeft.",Left=27,Top=92,Width=580,Height=86};
            var codeTitle=new Label{Text="Eenmalige hulpcode",Left=27,Top=188,AutoSize=true,Font=new System.Drawing.Font("Segoe UI",10f,System.Drawing.FontStyle.Bold)};
            // MaxLength and upper-casing match the exact ten-character check in ConnectAsync.
            codeBox=new TextBox{Left=27,Top=213,Width=330,Height=34,Font=new System.Drawing.Font("Consolas",18f,System.Drawing.FontStyle.Bold),CharacterCasing=CharacterCasing.Upper,MaxLength=10,BackColor=System.Drawing.Color.FromArgb(15,35,54),ForeColor=System.Drawing.Color.White,BorderStyle=BorderStyle.FixedSingle};
            connectButton=new Button{Text="Verbind veilig",Left=370,Top=212,Width=170,Height=38,BackColor=System.Drawing.Color.FromArgb(34,211,238),ForeColor=System.Drawing.Color.FromArgb(3,17,27),FlatStyle=FlatStyle.Flat,Font=new System.Drawing.Font("Segoe UI",10f,System.Drawing.FontStyle.Bold)};
            connectButton.Click+=async (s,e)=>await ConnectAsync();
            statusLabel=new Label{Text="Nog niet verbonden",Left=27,Top=263,Width=520,Height=28,ForeColor=System.Drawing.Color.Khaki,Font=new System.Drawing.Font("Segoe UI",10f,System.Drawing.FontStyle.Bold)};
            var safety=new Label{Text="✓ Alleen toegestane acties · ✓ Geen vrije shell · ✓ Admin alleen wanneer nodig",Left=27,Top=294,Width=590,Height=28,ForeColor=System.Drawing.Color.LightGreen};
            logBox=new TextBox{Left=27,Top=331,Width=590,Height=145,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=System.Drawing.Color.FromArgb(3,12,22),ForeColor=System.Drawing.Color.Gainsboro,BorderStyle=BorderStyle.FixedSingle};
            stopButton=new Button{Text="Stop hulp en verbreek verbinding",Left=27,Top=491,Width=300,Height=38,Enabled=false,BackColor=System.Drawing.Color.FromArgb(58,20,28),ForeColor=System.Drawing.Color.MistyRose,FlatStyle=FlatStyle.Flat};
            stopButton.Click+=async (s,e)=>await StopAsync(true);
            var close=new Button{Text="Sluiten",Left=337,Top=491,Width=120,Height=38,BackColor=System.Drawing.Color.FromArgb(17,40,61),ForeColor=System.Drawing.Color.White,FlatStyle=FlatStyle.Flat};
            close.Click+=(s,e)=>Close();
            Controls.AddRange(new Control[]{title,sub,step,codeTitle,codeBox,connectButton,statusLabel,safety,logBox,stopButton,close});
            // While a token is held and no disconnect has been sent, the first close is cancelled
            // so the disconnect can be posted. The close is then queued again; by then
            // disconnectSent is true, so the second pass returns early and the form closes.
            FormClosing+=async (s,e)=>
            {
                if(disconnectSent || string.IsNullOrEmpty(deviceToken))return;
                e.Cancel=true;
                await StopAsync(false);
                BeginInvoke((Action)Close);
            };
        }
        /// <summary>
        /// Each script ends by writing a single compressed JSON object to standard output. That
        /// text is returned to the service unchanged as the result's output field.
        /// </summary>
        private void BuildScripts()
        {
            scripts["system_info"]="$os=Get-CimInstance Win32_OperatingSystem;$cs=Get-CimInstance Win32_ComputerSystem;$cpu=Get-CimInstance Win32_Processor|Select-Object -First 1;[pscustomobject]@{Computer=$env:COMPUTERNAME;Windows=$os.Caption;Version=$os.Version;Build=$os.BuildNumber;UptimeHours=[math]::Round(((Get-Date)-$os.LastBootUpTime).TotalHours,1);MemoryGB=[math]::Round($cs.TotalPhysicalMemory/1GB,1);CPU=$cpu.Name}|ConvertTo-Json -Compress";
            scripts["disk_health"]="$d=Get-CimInstance Win32_LogicalDisk -Filter \"DriveType=3\"|Select-Object DeviceID,@{n='SizeGB';e={[math]::Round($_.Size/1GB,1)}},@{n='FreeGB';e={[math]::Round($_.FreeSpace/1GB,1)}},@{n='FreePct';e={if($_.Size){[math]::Round($_.FreeSpace/$_.Size*100,1)}else{0}}};$p=Get-PhysicalDisk -ErrorAction SilentlyContinue|Select-Object FriendlyName,HealthStatus,OperationalStatus;[pscustomobject]@{Volumes=$d;PhysicalDisks=$p}|ConvertTo-Json -Depth 5 -Compress";
            scripts["network_status"]="$n=Get-NetIPConfiguration -ErrorAction SilentlyContinue|Where-Object {$_.IPv4Address}|Select-Object InterfaceAlias,@{n='IPv4';e={$_.IPv4Address.IPAddress}},@{n='Gateway';e={$_.IPv4DefaultGateway.NextHop}},@{n='DNS';e={($_.DNSServer.ServerAddresses -join ',')}};[pscustomobject]@{Adapters=$n;Internet=(Test-NetConnection 1.1.1.1 -Port 443 -InformationLevel Quiet)}|ConvertTo-Json -Depth 5 -Compress";
            scripts["dns_test"]="$x=Resolve-DnsName obvitia.eu -Type A -ErrorAction Stop|Select-Object Name,IPAddress;[pscustomobject]@{Resolved=$true;Records=$x}|ConvertTo-Json -Depth 4 -Compress";
            scripts["security_status"]="$m=Get-MpComputerStatus -ErrorAction SilentlyContinue;[pscustomobject]@{DefenderAvailable=[bool]$m;AntivirusEnabled=$m.AntivirusEnabled;RealtimeProtection=$m.RealTimeProtectionEnabled;SignaturesDaysOld=$m.AntivirusSignatureAge;FirewallProfiles=(Get-NetFirewallProfile|Select-Object Name,Enabled)}|ConvertTo-Json -Depth 5 -Compress";
            // The C# string yields the regex [\r\n]+ in PowerShell, which folds multi-line event
            // messages into one line each.
            scripts["eventlog_summary"]="$e=Get-WinEvent -FilterHashtable @{LogName='System';Level=1,2,3;StartTime=(Get-Date).AddDays(-2)} -MaxEvents 25 -ErrorAction SilentlyContinue|Select-Object TimeCreated,Id,ProviderName,LevelDisplayName,@{n='Message';e={($_.Message -replace '[\\r\\n]+',' ')}};[pscustomobject]@{RecentEvents=$e}|ConvertTo-Json -Depth 5 -Compress";
            scripts["windows_update_status"]="$s=New-Object -ComObject Microsoft.Update.Session;$r=$s.CreateUpdateSearcher().Search(\"IsInstalled=0 and IsHidden=0 and Type='Software'\");$u=@();foreach($x in $r.Updates){$u+=[pscustomobject]@{Title=$x.Title;Downloaded=$x.IsDownloaded;Reboot=$x.RebootRequired}};[pscustomobject]@{Pending=$r.Updates.Count;Updates=$u}|ConvertTo-Json -Depth 5 -Compress";
            scripts["flush_dns"]="Clear-DnsClientCache;[pscustomobject]@{Success=$true;Action='DNS cache cleared'}|ConvertTo-Json -Compress";
            scripts["renew_dhcp"]="$p=Start-Process ipconfig.exe -ArgumentList '/renew' -Wait -PassThru -WindowStyle Hidden;[pscustomobject]@{Success=($p.ExitCode -eq 0);ExitCode=$p.ExitCode}|ConvertTo-Json -Compress";
            scripts["reset_print_spooler"]="Restart-Service Spooler -Force -ErrorAction Stop;$s=Get-Service Spooler;[pscustomobject]@{Success=($s.Status -eq 'Running');Status=$s.Status.ToString()}|ConvertTo-Json -Compress";
            // Only files last written more than 7 days ago are removed. FreedMB is total TEMP size
            // before minus after, so 500 MB before and 380 MB after reports 120.0, and writes by
            // other programs in between shift the figure.
            scripts["clear_temp_files"]="$cut=(Get-Date).AddDays(-7);$before=(Get-ChildItem $env:TEMP -File -Recurse -ErrorAction SilentlyContinue|Measure-Object Length -Sum).Sum;$files=Get-ChildItem $env:TEMP -File -Recurse -ErrorAction SilentlyContinue|Where-Object LastWriteTime -lt $cut;$count=($files|Measure-Object).Count;$files|Remove-Item -Force -ErrorAction SilentlyContinue;$after=(Get-ChildItem $env:TEMP -File -Recurse -ErrorAction SilentlyContinue|Measure-Object Length -Sum).Sum;[pscustomobject]@{Success=$true;FilesAttempted=$count;FreedMB=[math]::Round(($before-$after)/1MB,1)}|ConvertTo-Json -Compress";
            scripts["sfc_scan"]="$o=& sfc.exe /scannow 2>&1;$c=$LASTEXITCODE;[pscustomobject]@{ExitCode=$c;Output=($o -join [Environment]::NewLine)}|ConvertTo-Json -Compress";
            scripts["dism_restore_health"]="$o=& dism.exe /Online /Cleanup-Image /RestoreHealth /NoRestart 2>&1;$c=$LASTEXITCODE;[pscustomobject]@{ExitCode=$c;Output=($o -join [Environment]::NewLine)}|ConvertTo-Json -Compress";
            // Success needs both netsh exit codes to be zero; a reboot is always reported as
            // recommended.
            scripts["network_reset"]="$a=& netsh.exe winsock reset 2>&1;$c1=$LASTEXITCODE;$b=& netsh.exe int ip reset 2>&1;$c2=$LASTEXITCODE;[pscustomobject]@{Success=($c1 -eq 0 -and $c2 -eq 0);RebootRecommended=$true;Winsock=($a -join [Environment]::NewLine);IP=($b -join [Environment]::NewLine)}|ConvertTo-Json -Compress";
            // EULAs are accepted first, everything found is downloaded, and only the updates that
            // report IsDownloaded are installed. When nothing is pending the script prints
            // Installed=0 and exits early. Success is true for result codes 2 or 3.
            scripts["windows_update_install"]="$s=New-Object -ComObject Microsoft.Update.Session;$sr=$s.CreateUpdateSearcher().Search(\"IsInstalled=0 and IsHidden=0 and Type='Software'\");$c=New-Object -ComObject Microsoft.Update.UpdateColl;foreach($u in $sr.Updates){if(-not $u.EulaAccepted){$u.AcceptEula()};[void]$c.Add($u)};if($c.Count -eq 0){[pscustomobject]@{Success=$true;Installed=0;RebootRequired=$false}|ConvertTo-Json -Compress;exit};$d=$s.CreateUpdateDownloader();$d.Updates=$c;$d.Download()|Out-Null;$ready=New-Object -ComObject Microsoft.Update.UpdateColl;foreach($u in $c){if($u.IsDownloaded){[void]$ready.Add($u)}};$i=$s.CreateUpdateInstaller();$i.Updates=$ready;$ir=$i.Install();[pscustomobject]@{Success=($ir.ResultCode -eq 2 -or $ir.ResultCode -eq 3);Installed=$ready.Count;ResultCode=$ir.ResultCode;RebootRequired=$ir.RebootRequired}|ConvertTo-Json -Compress";
        }
        /// <summary>
        /// Input is trimmed and upper-cased before the length check, so " ab12cd34ef " becomes
        /// AB12CD34EF and passes. The enroll request goes out without a token. Any failure,
        /// including an empty token in the reply, lands in the catch and re-enables the connect
        /// button.
        /// </summary>
        private async Task ConnectAsync()
        {
            string code=(codeBox.Text??"").Trim().ToUpperInvariant();
            if(code.Length!=10){MessageBox.Show(this,"Vul de 10 tekens van uw hulpcode in.","MoJo Remote Help");return;}
            connectButton.Enabled=false; Log("Veilige verbinding wordt opgezet…");
            try{
                var e=await Post("/technical-services/companion/enroll-code",new Dictionary<string,object>{
                    {"support_code",code},{"device_name",Environment.MachineName},{"os_version",Environment.OSVersion.VersionString},{"agent_version",Version}
                },null);
                deviceToken=GetString(e,"device_token");
                if(string.IsNullOrEmpty(deviceToken))throw new Exception("Geen geldige sessiesleutel ontvangen.");
                codeBox.Enabled=false; stopButton.Enabled=true;
                SetStatus("Verbonden · wacht op start via de website",System.Drawing.Color.LightGreen);
                // Both loops are started without awaiting. They end when this source is cancelled
                // or deviceToken becomes empty.
                cts=new CancellationTokenSource(); _=HeartbeatLoop(cts.Token); _=PollLoop(cts.Token);
                Log("Verbonden. Laat dit venster open tijdens de hulp.");
            }catch(Exception ex){Log("Verbinding mislukt: "+ex.Message);SetStatus("Niet verbonden",System.Drawing.Color.Khaki);connectButton.Enabled=true;}
        }
        /// <summary>
        /// Heartbeat errors are ignored so a short outage does not end the loop. Only cancelling
        /// the delay breaks out.
        /// </summary>
        private async Task HeartbeatLoop(CancellationToken ct)
        {
            while(!ct.IsCancellationRequested && !string.IsNullOrEmpty(deviceToken))
            {
                try{await Post("/remote-support/companion/heartbeat",new Dictionary<string,object>{{"os_version",Environment.OSVersion.VersionString},{"agent_version",Version}},deviceToken);}catch{}
                try{await Task.Delay(5000,ct);}catch{break;}
            }
        }
        /// <summary>
        /// Each pass polls once, runs at most one action, then waits 2000 ms by default, or 4000 ms
        /// after an error. A terminal status ends polling only; the heartbeat loop and the token
        /// are left as they are.
        /// </summary>
        private async Task PollLoop(CancellationToken ct)
        {
            while(!ct.IsCancellationRequested && !string.IsNullOrEmpty(deviceToken))
            {
                bool tempError=false;int delay=2000;
                try
                {
                    var r=await Post("/remote-support/companion/poll",new Dictionary<string,object>{},deviceToken);
                    string st=GetString(r,"session_status");
                    if(st=="active") SetStatus("MoJo AI is bezig met diagnose / herstel",System.Drawing.Color.LightGreen);
                    if(GetBool(r,"cost_cap_reached")||st=="closed"||st=="ended"||st=="awaiting_final_payment"||st=="withdrawn")
                    {Log("De hulpsessie is afgerond. Bekijk de website voor factuur en rapport.");SetStatus("Sessie afgerond",System.Drawing.Color.LightSkyBlue);break;}
                    Dictionary<string,object> act=null;
                    if(r.ContainsKey("action")&&r["action"] is Dictionary<string,object>)act=(Dictionary<string,object>)r["action"];
                    // The action runs inside this pass, so the next poll waits until the result
                    // has been posted. An action never overlaps another.
                    if(act!=null)await ExecuteAndReturn(GetString(act,"id"),GetString(act,"action_key"));
                    // The server value is in seconds with a 1000 ms floor: 0 gives 1000 ms and 3
                    // gives 3000 ms. A value that cannot be converted leaves the 2000 ms default.
                    if(r.ContainsKey("poll_after_seconds"))try{delay=Math.Max(1000,Convert.ToInt32(r["poll_after_seconds"])*1000);}catch{}
                }
                // A request that hits the HTTP timeout is cancelled too; only a stop ends polling.
                catch(TaskCanceledException)when(ct.IsCancellationRequested){break;}catch(Exception ex){Log("Tijdelijke verbindingsfout: "+ex.Message);tempError=true;}
                if(ct.IsCancellationRequested)break;
                try{await Task.Delay(tempError?4000:delay,ct);}catch{break;}
            }
        }
        /// <summary>
        /// An empty id is dropped without a reply, while an unknown key gets a failed result. Exit
        /// code 0 marks the result completed and verified with no error text. Any other code marks
        /// it failed and sends up to 1000 characters of stderr. Exceptions from RunScript, such as
        /// a timeout or a refused elevation, are reported as failed, and a failure to send that
        /// report is ignored.
        /// </summary>
        private async Task ExecuteAndReturn(string id,string key)
        {
            if(string.IsNullOrEmpty(id)||!scripts.ContainsKey(key)){if(!string.IsNullOrEmpty(id))await SendResult(id,"failed",new Dictionary<string,object>(),new Dictionary<string,object>(),"Actie niet toegestaan door deze MoJo Helper.");return;}
            Log("Actie: "+Friendly(key));
            try
            {
                // RunScript blocks on WaitForExit, so it runs on a pool thread to keep the window
                // responsive.
                var output=await Task.Run(()=>RunScript(scripts[key],key));
                var result=new Dictionary<string,object>{{"exit_code",output.Item1},{"output",Limit(output.Item2,60000)}};
                var verification=new Dictionary<string,object>{{"action_key",key},{"completed_at",DateTime.UtcNow.ToString("o")},{"process_exit_code",output.Item1},{"verified",output.Item1==0}};
                await SendResult(id,output.Item1==0?"completed":"failed",result,verification,output.Item1==0?"":Limit(output.Item3,1000));
                Log(output.Item1==0?"Actie afgerond.":"Actie gaf een foutcode; MoJo beoordeelt het resultaat.");
            }
            catch(Exception ex){try{await SendResult(id,"failed",new Dictionary<string,object>(),new Dictionary<string,object>{{"verified",false}},Limit(ex.Message,1000));}catch{}Log("Actie mislukt: "+ex.Message);}
        }
        /// <summary>
        /// Chooses elevated or plain execution by key. Both paths return exit code, stdout and
        /// stderr, and throw TimeoutException when the process outlives its limit.
        /// </summary>
        private Tuple<int,string,string> RunScript(string script,string key)
        {
            // Alleen specifieke herstelscripts vragen expliciet de Windows/UAC-bevestiging.
            if(adminScripts.Contains(key))return RunScriptElevated(script,key);
            // Setting ErrorActionPreference to Stop makes errors the script does not silence
            // itself end it with a failing exit. EncodedCommand takes base64 of UTF-16LE text,
            // which avoids quoting the script's own quotes on the command line.
            string encoded=Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop';"+script));
            var psi=new ProcessStartInfo{FileName="powershell.exe",Arguments="-NoLogo -NoProfile -NonInteractive -EncodedCommand "+encoded,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
            using(var p=new Process{StartInfo=psi})
            {
                // Both streams are read asynchronously before waiting, so a full output pipe
                // cannot stall the child while this thread sits in WaitForExit.
                p.Start();var o=p.StandardOutput.ReadToEndAsync();var e=p.StandardError.ReadToEndAsync();
                // sfc_scan, dism_restore_health and windows_update_install get one hour; every
                // other key gets three minutes.
                int timeout=(key=="sfc_scan"||key=="dism_restore_health"||key=="windows_update_install")?3600000:180000;
                if(!p.WaitForExit(timeout)){try{p.Kill();}catch{}throw new TimeoutException("De actie duurde te lang en is gestopt.");}
                Task.WaitAll(o,e);
                return Tuple.Create(p.ExitCode,o.Result,e.Result);
            }
        }
        /// <summary>
        /// The runas verb needs UseShellExecute, which cannot redirect streams. A wrapper script
        /// therefore writes stdout or the error record to files named by a random nonce, and exits
        /// 0 or 1. Width 4096 keeps Out-File from wrapping long lines at the console width.
        /// </summary>
        private Tuple<int,string,string> RunScriptElevated(string script,string key)
        {
            string nonce=Guid.NewGuid().ToString("N"),dir=Path.Combine(Path.GetTempPath(),"MoJoRemoteHelp");Directory.CreateDirectory(dir);
            string scriptFile=Path.Combine(dir,nonce+".ps1"),outFile=Path.Combine(dir,nonce+".out.txt"),errFile=Path.Combine(dir,nonce+".err.txt");
            // Single quotes in the paths are doubled because they go inside single-quoted
            // PowerShell literals.
            string wrapper="$ErrorActionPreference='Stop';try{ & { "+script+" } | Out-File -LiteralPath '"+outFile.Replace("'","''")+"' -Encoding utf8 -Width 4096; exit 0 }catch{ $_ | Out-String | Out-File -LiteralPath '"+errFile.Replace("'","''")+"' -Encoding utf8 -Width 4096; exit 1 }";
            File.WriteAllText(scriptFile,wrapper,new UTF8Encoding(false));
            try{
                Log("Windows vraagt nu alleen voor deze herstelactie om beheerdersrechten.");
                // The wrapper is run as a file, so the execution policy is bypassed for this one
                // process.
                var psi=new ProcessStartInfo{FileName="powershell.exe",Arguments="-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+scriptFile+"\"",UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
                using(Process p=Process.Start(psi)){
                    int timeout=(key=="sfc_scan"||key=="dism_restore_health"||key=="windows_update_install")?3600000:180000;
                    if(!p.WaitForExit(timeout)){try{p.Kill();}catch{}throw new TimeoutException("De beheerdersactie duurde te lang en is gestopt.");}
                    // A missing output or error file reads as an empty string, for example when
                    // the wrapper never ran.
                    string o=File.Exists(outFile)?File.ReadAllText(outFile,Encoding.UTF8):"";
                    string e=File.Exists(errFile)?File.ReadAllText(errFile,Encoding.UTF8):"";
                    return Tuple.Create(p.ExitCode,o,e);
                }
            }catch(Win32Exception ex){
                // The code treats native error 1223 from the elevation prompt as the user refusing
                // admin rights. Every other Win32 error is rethrown unchanged.
                if(ex.NativeErrorCode==1223)throw new InvalidOperationException("Beheerdersrechten zijn niet toegestaan. De herstelactie is niet uitgevoerd.");
                throw;
            }finally{
                // Runs on success, timeout and refusal alike; a file that is missing or locked is
                // simply left.
                try{File.Delete(scriptFile);}catch{}try{File.Delete(outFile);}catch{}try{File.Delete(errFile);}catch{}
            }
        }
        /// <summary>
        /// The error field is added only when there is text, so completed results carry no error
        /// key.
        /// </summary>
        private async Task SendResult(string id,string status,Dictionary<string,object> result,Dictionary<string,object> verify,string error)
        {
            var body=new Dictionary<string,object>{{"action_id",id},{"status",status},{"result",result},{"verification",verify}};
            if(!string.IsNullOrEmpty(error))body["error"]=error;
            await Post("/remote-support/companion/result",body,deviceToken);
        }
        /// <summary>
        /// Without a token no Authorization header is sent, as for enrollment. The body is parsed
        /// even on failure so the server's error field can become the exception message, otherwise
        /// "Serverfout" plus the status code. A successful reply that is empty or not JSON yields
        /// an empty dictionary, so callers read empty strings from it.
        /// </summary>
        private async Task<Dictionary<string,object>> Post(string path,Dictionary<string,object> body,string token)
        {
            using(var request=new HttpRequestMessage(HttpMethod.Post,Api+path))
            {
                if(!string.IsNullOrEmpty(token))request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
                request.Content=new StringContent(json.Serialize(body),Encoding.UTF8,"application/json");
                using(var response=await http.SendAsync(request))
                {
                    string txt=await response.Content.ReadAsStringAsync();
                    Dictionary<string,object> data=null;
                    try{data=json.Deserialize<Dictionary<string,object>>(txt);}catch{}
                    if(!response.IsSuccessStatusCode)throw new Exception(data!=null&&data.ContainsKey("error")?Convert.ToString(data["error"]):"Serverfout "+(int)response.StatusCode);
                    return data??new Dictionary<string,object>();
                }
            }
        }
        /// <summary>
        /// The flag is set before any await, so a second click or a close during the disconnect
        /// request returns at once. Cancelling first stops both loops, and a failed disconnect
        /// request is ignored. The token is cleared either way. Only the stop button passes true,
        /// which shows the closing message box.
        /// </summary>
        private async Task StopAsync(bool tell)
        {
            if(disconnectSent)return;
            disconnectSent=true;
            try{if(cts!=null)cts.Cancel();}catch{}
            if(!string.IsNullOrEmpty(deviceToken))
            {
                try{await Post("/technical-services/companion/disconnect",new Dictionary<string,object>{},deviceToken);}catch{}
            }
            deviceToken="";
            stopButton.Enabled=false;
            SetStatus("Verbinding gestopt",System.Drawing.Color.LightSkyBlue);
            Log("De verbinding is beëindigd. Er blijft geen Remote Help-service achter.");
            if(tell)MessageBox.Show(this,"De hulpverbinding is gestopt. Bekijk de website voor eindstatus, factuur en rapport.","MoJo Remote Help");
        }
        /// <summary>
        /// Before the handle exists or after it is gone, updates are dropped. BeginInvoke moves the
        /// change to the UI thread, so the loops and pool threads can call these safely.
        /// </summary>
        private void SetStatus(string t,System.Drawing.Color c){if(IsHandleCreated)BeginInvoke((Action)(()=>{statusLabel.Text=t;statusLabel.ForeColor=c;}));}
        private void Log(string t){if(IsHandleCreated)BeginInvoke((Action)(()=>{logBox.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+t+Environment.NewLine);}));}
        /// <summary>
        /// Keys without a label are shown as the raw key. The table is rebuilt on every call.
        /// </summary>
        private string Friendly(string k)
        {var d=new Dictionary<string,string>{
            {"system_info","Systeeminformatie controleren"},{"disk_health","Schijfstatus controleren"},{"network_status","Netwerkstatus controleren"},{"dns_test","DNS controleren"},
            {"security_status","Windows-beveiliging controleren"},{"eventlog_summary","Foutlogs samenvatten"},{"windows_update_status","Windows Update controleren"},
            {"flush_dns","DNS-cache legen"},{"renew_dhcp","Netwerkadres vernieuwen"},{"reset_print_spooler","Printservice herstarten"},
            {"clear_temp_files","Tijdelijke bestanden opruimen"},{"sfc_scan","Windows systeembestanden controleren"},{"dism_restore_health","Windows componentstore herstellen"},
            {"network_reset","Netwerkstack resetten"},{"windows_update_install","Windows-updates installeren"}
        };return d.ContainsKey(k)?d[k]:k;}
        /// <summary>
        /// A null dictionary, a missing key or a null value all give an empty string.
        /// </summary>
        private static string GetString(Dictionary<string,object> d,string k){return d==null||!d.ContainsKey(k)||d[k]==null?"":Convert.ToString(d[k]);}
        /// <summary>
        /// Missing, null or unconvertible values give false, so a malformed flag never ends a
        /// session.
        /// </summary>
        private static bool GetBool(Dictionary<string,object> d,string k){if(d==null||!d.ContainsKey(k)||d[k]==null)return false;try{return Convert.ToBoolean(d[k]);}catch{return false;}}
        /// <summary>
        /// Null becomes empty, and longer text keeps its first n characters: a 70000-character
        /// output sent with n of 60000 keeps the first 60000.
        /// </summary>
        private static string Limit(string s,int n){s=s??"";return s.Length>n?s.Substring(0,n):s;}
    }
}
