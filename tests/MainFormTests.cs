/*
 * Exercises the real MainForm end to end against a local HTTP server. The static constructor
 * starts an HttpListener on a free loopback port, points REMOTE_HELP_API and TEMP at that server
 * and a private folder, and runs a hidden Control's message loop on an STA thread. Tests create
 * and touch forms only through that control's Invoke, click with BeginInvoke so dialogs cannot
 * block them, and use WaitFor to poll for results. Answer records every request in seen and
 * replies from enrollStatus, enrollBody or the polls queue. Because these statics are shared and
 * reset by the instance constructor, tests must not overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace MoJoRemoteHelp.Tests
{
    /// <summary>
    /// Drives the real MainForm on its own message loop against a small web API in this process,
    /// which records every request and answers as each test sets it.
    /// </summary>
    public class MainFormTests
    {
        private const int Code=4,Status=6,Log=8; // indexes in MainForm.Controls
        private static readonly JavaScriptSerializer json=new JavaScriptSerializer();
        /// <summary>
        /// Path, Authorization header and parsed body of each request, locked because the listener
        /// thread adds and test threads read.
        /// </summary>
        private static readonly List<Tuple<string,string,Dictionary<string,object>>> seen=new List<Tuple<string,string,Dictionary<string,object>>>();
        /// <summary>
        /// Replies handed out in order to poll requests carrying this test's token; an empty string
        /// means no reply at all.
        /// </summary>
        private static readonly ConcurrentQueue<string> polls=new ConcurrentQueue<string>();
        private static readonly string temp=Path.Combine(Path.GetTempPath(),"mojo-tests-"+Guid.NewGuid().ToString("N"));
        private static int enrollStatus;
        private static string enrollBody,auth;
        private static Control ui;
        /// <summary>
        /// A fresh token per test instance lets Sent and Answer ignore requests from forms that
        /// earlier tests left open.
        /// </summary>
        private readonly string token=Guid.NewGuid().ToString("N");
        static MainFormTests()
        {
            // Port 0 makes the OS choose a free port, which is released at once so HttpListener
            // can take it.
            var l=new TcpListener(IPAddress.Loopback,0);l.Start();int port=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();
            var http=new HttpListener();http.Prefixes.Add("http://127.0.0.1:"+port+"/");http.Start();
            // One background thread serves requests one at a time for the life of the process.
            new Thread(()=>{while(true)Answer(http.GetContext());}){IsBackground=true}.Start();
            // Read once by MainForm's static field, so it is set before the first form exists.
            Environment.SetEnvironmentVariable("REMOTE_HELP_API","http://127.0.0.1:"+port+"/api-v1");
            // clear_temp_files cleans $TEMP for real: give it a folder of its own.
            Directory.CreateDirectory(temp);Environment.SetEnvironmentVariable("TEMP",temp);
            // The loop's thread may not touch this class's statics before this constructor ends.
            // A display that can't be opened fails every test at once instead of hanging the run.
            Control c=null;Exception error=null;var ready=new ManualResetEventSlim();
            // Reading Handle creates the window on this thread, so Invoke on it runs code there;
            // Application.Run without a form keeps that loop alive.
            var t=new Thread(()=>{try{c=new Control();IntPtr h=c.Handle;}catch(Exception e){error=e;}ready.Set();if(error==null)Application.Run();}){IsBackground=true};
            t.SetApartmentState(ApartmentState.STA);t.Start();ready.Wait();
            if(error!=null)throw error;ui=c;
        }
        /// <summary>
        /// xUnit builds a new instance per test, so this resets the shared state and makes
        /// enrollment succeed with this test's token.
        /// </summary>
        public MainFormTests()
        {
            lock(seen)seen.Clear();
            string s;while(polls.TryDequeue(out s)){}
            enrollStatus=200;enrollBody="{\"device_token\":\""+token+"\"}";auth="Bearer "+token;
        }
        private static void Answer(HttpListenerContext c)
        {
            string path=c.Request.Url.AbsolutePath,bearer=c.Request.Headers["Authorization"],reply="{}";int status=200;
            lock(seen)seen.Add(Tuple.Create(path,bearer,json.Deserialize<Dictionary<string,object>>(new StreamReader(c.Request.InputStream).ReadToEnd())));
            if(path.EndsWith("/enroll-code")){status=enrollStatus;reply=enrollBody;}
            // Only this test's form takes the queued replies, not one a failed test left open.
            else if(path.EndsWith("/poll")&&(bearer!=auth||!polls.TryDequeue(out reply)))reply="{\"session_status\":\"waiting\",\"poll_after_seconds\":1}";
            // An empty reply is never sent: the client's own timeout ends that request.
            if(reply=="")return;
            // Only enroll-code replies change status; every other reply is sent with 200.
            var b=Encoding.UTF8.GetBytes(reply);c.Response.StatusCode=status;c.Response.OutputStream.Write(b,0,b.Length);c.Response.Close();
        }
        /// <summary>
        /// Request bodies for a path, sent without a token or with this test's own.
        /// </summary>
        private List<Dictionary<string,object>> Sent(string path){lock(seen)return seen.Where(r=>r.Item1.EndsWith(path)&&(r.Item2==null||r.Item2==auth)).Select(r=>r.Item3).ToList();}
        /// <summary>
        /// Controls may only be used on the thread that created them, so this runs f on the loop
        /// thread and waits for its result.
        /// </summary>
        private static T On<T>(Func<T> f){return (T)ui.Invoke(f);}
        private static string Text(Form f,int i){return On(()=>f.Controls[i].Text);}
        /// <summary>
        /// Checks every 100 ms and fails the test after 90 seconds.
        /// </summary>
        private static void WaitFor(Func<bool> ok){var end=DateTime.Now.AddSeconds(90);while(!ok()){Assert.True(DateTime.Now<end,"timed out");Thread.Sleep(100);}}
        /// <summary>
        /// The button is found by its caption on the UI thread, but clicked with BeginInvoke so a
        /// message box it opens does not block the test.
        /// </summary>
        private static void Click(Form f,string text){var b=On(()=>f.Controls.Cast<Control>().First(c=>c.Text==text));f.BeginInvoke((Action)(()=>((Button)b).PerformClick()));}
        /// <summary>
        /// Waits for any open form that is not a MainForm, which is taken to be a message box, then
        /// closes it.
        /// </summary>
        private static void CloseBox(){Form b=null;WaitFor(()=>(b=On(()=>Application.OpenForms.Cast<Form>().FirstOrDefault(x=>!(x is MainForm))))!=null);ui.Invoke((Action)b.Close);}
        private static void CloseForm(Form f){f.BeginInvoke((Action)f.Close);WaitFor(()=>f.IsDisposed);}
        private static MainForm Connect(string code)
        {
            var f=On(()=>{var m=new MainForm();m.Show();m.Controls[Code].Text=code;return m;});
            Click(f,"Verbind veilig");
            return f;
        }
        /// <summary>
        /// Walks nested dictionaries, so Field(r,"result","output") returns r["result"]["output"]
        /// as a string.
        /// </summary>
        private static string Field(Dictionary<string,object> d,params string[] keys){object o=d;foreach(var k in keys)o=((Dictionary<string,object>)o)[k];return (string)o;}

        [Fact]
        public void ConnectEnrolsWithTheCodeThenHeartbeatsAndPollsCarryTheToken()
        {
            // Spaces and lower case should reach the server trimmed and upper-cased.
            var f=Connect(" abcde12345 ");
            WaitFor(()=>Sent("/heartbeat").Count>0&&Sent("/poll").Count>0);
            var e=Sent("/enroll-code").Single();
            Assert.Equal("ABCDE12345",e["support_code"]);Assert.Equal("1.1.0",e["agent_version"]);
            Assert.Equal("Verbonden · wacht op start via de website",Text(f,Status));
            CloseForm(f);
        }
        [Fact]
        public void PolledActionsRunOnlyFromTheTableAndReportUntilTheSessionEnds()
        {
            // Eight days old, so clear_temp_files is expected to delete it.
            string old=Path.Combine(temp,"old.tmp");File.WriteAllText(old,"x");File.SetLastWriteTime(old,DateTime.Now.AddDays(-8));
            polls.Enqueue(""); // the first poll outlasts the client's timeout; polling goes on
            polls.Enqueue("{\"session_status\":\"active\",\"action\":{\"id\":\"a1\",\"action_key\":\"clear_temp_files\"}}");
            // An action key the form does not list must be reported as failed and never run.
            polls.Enqueue("{\"action\":{\"id\":\"a2\",\"action_key\":\"format_disk\"}}");
            var f=Connect("ABCDE12345");
            WaitFor(()=>Sent("/result").Count==2);
            var r=Sent("/result");
            Assert.Equal("a1",r[0]["action_id"]);Assert.Equal("completed",r[0]["status"]);
            // The action's result object is sent serialized inside the output string.
            Assert.Contains("\"Success\":true",Field(r[0],"result","output"));Assert.False(File.Exists(old));
            Assert.Equal("a2",r[1]["action_id"]);Assert.Equal("failed",r[1]["status"]);Assert.StartsWith("Actie niet toegestaan",Field(r[1],"error"));
            Assert.Equal("MoJo AI is bezig met diagnose / herstel",Text(f,Status));
            // The timed-out first poll shows up in the log, yet polling continued.
            Assert.Contains("Tijdelijke verbindingsfout",Text(f,Log));
            polls.Enqueue("{\"session_status\":\"closed\"}");
            WaitFor(()=>Text(f,Status)=="Sessie afgerond");
            // Absence can only be shown by waiting: three times the one-second poll interval.
            int n=Sent("/poll").Count;Thread.Sleep(3000);Assert.Equal(n,Sent("/poll").Count);
            CloseForm(f);
        }
        [Fact]
        public void AdminActionRunsFromATempScriptReportsItsErrorFileAndLeavesNoFiles()
        {
            polls.Enqueue("{\"action\":{\"id\":\"a3\",\"action_key\":\"flush_dns\"}}");
            var f=Connect("ABCDE12345");
            WaitFor(()=>Sent("/result").Count==1);
            // The error text names the temp script; the regex takes the first run of non-space
            // characters that starts with a slash and ends in .ps1.
            var r=Sent("/result")[0];string err=Field(r,"error"),ps1=Regex.Match(err,@"/\S+\.ps1").Value;
            Assert.Equal("failed",r["status"]);Assert.Contains("Clear-DnsClientCache",err);
            // The script and its .err.txt and .out.txt companions must all be deleted after the
            // run.
            Assert.NotEqual("",ps1);Assert.False(File.Exists(ps1));Assert.False(File.Exists(ps1.Replace(".ps1",".err.txt")));Assert.False(File.Exists(ps1.Replace(".ps1",".out.txt")));
            CloseForm(f);
        }
        [Fact]
        public void StopAndCloseEachSendOneDisconnectWithTheToken()
        {
            var f=Connect("ABCDE12345");
            WaitFor(()=>Text(f,Status).StartsWith("Verbonden"));
            Click(f,"Stop hulp en verbreek verbinding");
            CloseBox();
            Assert.Single(Sent("/disconnect"));Assert.Equal("Verbinding gestopt",Text(f,Status));
            CloseForm(f);
            // Closing after Stop sends no second disconnect.
            Assert.Single(Sent("/disconnect"));
            var g=Connect("ABCDE12345");
            WaitFor(()=>Text(g,Status).StartsWith("Verbonden"));
            CloseForm(g);
            // Closing a form that is still connected sends exactly one disconnect.
            Assert.Equal(2,Sent("/disconnect").Count);
        }
        [Fact]
        public void ConnectFailuresSendNothingOrLogTheErrorAndEnableTheButtonAgain()
        {
            // A five-character code is refused by a message box before any request is made.
            var f=Connect("ABC12");
            CloseBox();
            Assert.Empty(Sent("/enroll-code"));
            enrollStatus=403;enrollBody="{\"error\":\"Code verlopen\"}";
            On(()=>f.Controls[Code].Text="ABCDE12345");Click(f,"Verbind veilig");
            // Code+1 is taken to be the connect button, which must be enabled again after the
            // failure.
            WaitFor(()=>Text(f,Log).Contains("Verbinding mislukt: Code verlopen")&&On(()=>f.Controls[Code+1].Enabled));
            // Success status but no device_token must still fail.
            enrollStatus=200;enrollBody="{}";
            Click(f,"Verbind veilig");
            WaitFor(()=>Text(f,Log).Contains("Verbinding mislukt: Geen geldige sessiesleutel ontvangen."));
            // An empty path matches every request, so only the two enroll attempts were sent and
            // no heartbeat or poll followed.
            Assert.Equal(2,Sent("").Count);
            CloseForm(f);
        }
    }
}
