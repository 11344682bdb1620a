/*
 * Measures the main window's UI cost with synthetic paired settings, in a temporary isolated-test
 * storage directory that is deleted afterwards. Layout and Paint events are counted on the form
 * and its controls. After a three-second warm-up, a UI timer saves a screenshot and the DPI. It
 * then samples CPU time, layouts, paints and render passes over a visible phase and then a hidden
 * phase of at least ten seconds each. A JSON report is written, and the exit code is 0 only when
 * both phases were sampled.
 */
namespace Dalvotor.Print;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;

internal static class UiPerformance {
 internal static int Run(string reportPath) {
  string directory=Path.Combine(Path.GetTempPath(),"talrira-ui-performance-"+Guid.NewGuid().ToString("N"));
  try {
   var settings=new Settings{IsolatedTestMode=true,DeviceToken="synthetic-ui-only",DeviceId="synthetic-device",PairedPhoneName="Telefon demonstrativ"};
   var storage=new Storage(directory,true);
   using var agent=new Agent(storage,settings,null,false);
   agent.ConfigureDiagnosticSnapshot(false);
   using var form=new MainForm(storage,settings,agent,false,true);
   form.ConfigureAdditionalPhonePreview();
   using var process=Process.GetCurrentProcess();
   long layouts=0,paints=0;TimeSpan phaseStart=TimeSpan.Zero;
   // Only controls that exist at this point are hooked; controls added later are not counted.
   void Count(Control control){control.Layout+=(_,_)=>layouts++;control.Paint+=(_,_)=>paints++;foreach(Control child in control.Controls)Count(child);}
   Count(form);
   var watch=Stopwatch.StartNew();
   var samples=new List<object>();int phase=0;TimeSpan cpuStart=TimeSpan.Zero;long layoutStart=0,paintStart=0,renderStart=0;object? visibleDpi=null;
   // Snapshots the counters so each sample reports only the growth within its own phase.
   void Start(){phaseStart=watch.Elapsed;process.Refresh();cpuStart=process.TotalProcessorTime;layoutStart=layouts;paintStart=paints;renderStart=form.RenderPasses;}
   using var timer=new System.Windows.Forms.Timer{Interval=100};
   timer.Tick+=(_,_)=>{
    if(phase==0){
     // The stopwatch starts before Application.Run, so the three seconds include startup, not just
     // time since Shown.
     if(watch.Elapsed.TotalSeconds<3)return;
     // Establish a genuinely onscreen composition before measuring. Hide only stops visible presentation.
     string pngPath=Path.ChangeExtension(Path.GetFullPath(reportPath),".png");
     using(var bitmap=new Bitmap(form.Width,form.Height))
     {form.DrawToBitmap(bitmap,new Rectangle(0,0,form.Width,form.Height));bitmap.Save(pngPath);}
     visibleDpi=form.CaptureDiagnosticDpi();
     phase=1;Start();return;
    }
    // The timer ticks every 100 ms on the UI thread, so a phase lasts at least ten seconds and is
    // read at the first tick after that.
    double elapsed=(watch.Elapsed-phaseStart).TotalSeconds;if(elapsed<10)return;
    process.Refresh();double cpu=(process.TotalProcessorTime-cpuStart).TotalSeconds;
    // Example: 2 s of CPU over 10 s on 4 logical processors gives 2/10/4*100 = 5 percent.
    samples.Add(new{state=phase==1?"visible":"hidden",elapsedSeconds=elapsed,cpuSeconds=cpu,averageLogicalProcessorPercent=cpu/elapsed/Environment.ProcessorCount*100,layouts=layouts-layoutStart,paints=paints-paintStart,renders=form.RenderPasses-renderStart});
    if(phase==1){form.Hide();phase=2;Start();return;}
    timer.Stop();form.Close();
   };
   form.Shown+=(_,_)=>timer.Start();
   Application.Run(form);
   // onscreen is true only when both the visible and hidden samples were collected.
   File.WriteAllText(Path.GetFullPath(reportPath),JsonSerializer.Serialize(new{onscreen=samples.Count==2,version=Product.Version,visibleDpi,synthetic=true,installedAgentMeasured=false,legacyMeasured=false,networkUsed=false,samples,notes="Synthetic UI only, not an installed-agent or old/new performance comparison. OS paint/automation activity can affect results."},Product.Json));
   return samples.Count==2?0:1;
  } catch(Exception ex) {
   // On any failure the report holds just the exception type and message in place of the samples.
   File.WriteAllText(Path.GetFullPath(reportPath),JsonSerializer.Serialize(new{onscreen=false,type=ex.GetType().Name,message=ex.Message},Product.Json));
   return 1;
  } finally { if(Directory.Exists(directory))Directory.Delete(directory,true); }
 }
}
