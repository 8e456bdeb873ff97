/*
 * Applies updates to an install directory. Delta updates copy and delete individual files, backing
 * each one up first and rolling back on failure. Full restores swap whole directories. Every
 * relative path is resolved through Under, which rejects anything that could land outside the root
 * or pass through a reparse point. A delta failure surfaces as DeltaApplyException, which records
 * whether rollback finished.
 */
namespace PhoenixGuardian.UpdateSafety;
internal static class UpdateFileSafety
{
 internal static bool RequiresFull(string relative)
 {
   // Normalizes separators and drops empty and "." segments, so "./tools//x" becomes "tools/x" and
   // matches.
   string n = string.Join("/",relative.Replace('\\','/').Split('/',StringSplitOptions.None).Where(s=>s.Length>0&&s!="."));
  return n.StartsWith("tools/",StringComparison.OrdinalIgnoreCase)||n.StartsWith("NetworkHelper/",StringComparison.OrdinalIgnoreCase)||n.Equals("PhoenixGuardian.Updater.exe",StringComparison.OrdinalIgnoreCase);
 }
 internal static string? MoveAsideRequired(string install, Action? pause=null,int attempts=10)
 {
  install=Path.GetFullPath(install);
  // Checked before trimming, because a volume root has no parent.
  if(Directory.GetParent(install)==null) throw new IOException("Install target cannot be a volume root");
  install=install.TrimEnd('\\','/');
  if(!Directory.Exists(install)) return null;
  // If the current directory lies inside the install, it is moved to the parent first, so this
  // process's own working directory does not hold the folder that is about to be renamed.
  if(IsWithin(install,Directory.GetCurrentDirectory())){string? p=Path.GetDirectoryName(install);if(string.IsNullOrEmpty(p))throw new IOException("Cannot detach working directory from install root");Directory.SetCurrentDirectory(p);}
  string target=install+".old-"+Guid.NewGuid().ToString("N");
  // Makes at most attempts Move calls, with pause between them; the last failure propagates
  // because the filter no longer matches.
  for(int i=0;;i++){
   try{Directory.Move(install,target);return target;}
   catch(IOException) when(i+1<attempts){pause?.Invoke();}
   catch(UnauthorizedAccessException) when(i+1<attempts){pause?.Invoke();}
  }
 }
 /// <summary>
 /// Requires an exact match or a separator after the root, so "C:\App2" is not within "C:\App".
 /// </summary>
 internal static bool IsWithin(string root,string path)
 {string r=Path.GetFullPath(root).TrimEnd('\\','/');string p=Path.GetFullPath(path).TrimEnd('\\','/');return p.Equals(r,StringComparison.OrdinalIgnoreCase)||p.StartsWith(r+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);} 
 internal static string BackupFailureDetails(string install,string? executable,Exception error)
 {
  string cwd="unknown",setup="unknown";
  try{cwd=IsWithin(install,Directory.GetCurrentDirectory())?"inside":"outside";}catch{}
  try{if(!string.IsNullOrEmpty(executable))setup=IsWithin(install,executable)?"inside":"outside";}catch{}
  // Win32-facility HRESULTs expose the error code in the low word, e.g. 0x80070020 gives "32".
  uint code=unchecked((uint)error.HResult);string win32=(code&0xFFFF0000U)==0x80070000U?(code&0xFFFFU).ToString(System.Globalization.CultureInfo.InvariantCulture):"n/a";
  return "backup: "+error.GetType().Name+"; hr=0x"+code.ToString("X8")+"; win32="+win32+"; cwd="+cwd+"; setup="+setup;
 }
 /// <summary>
 /// Rejects rooted, drive-qualified, "." or ".." segments and segments ending in a dot or space. It
 /// then checks every existing entry from the result up to the root for a reparse point.
 /// </summary>
 internal static string Under(string root,string relative){string full=Path.GetFullPath(root).TrimEnd('\\','/')+Path.DirectorySeparatorChar,r=relative.Replace('/',Path.DirectorySeparatorChar);if(string.IsNullOrWhiteSpace(r)||Path.IsPathRooted(r)||r.Contains(":")||r.Split('\\','/').Any(p=>p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")))throw new IOException("Unsafe update path");string path=Path.GetFullPath(Path.Combine(full,r));if(!path.StartsWith(full,StringComparison.OrdinalIgnoreCase))throw new IOException("Unsafe update path");for(string? x=path;x!=null&&x.Length>=full.TrimEnd('\\','/').Length;x=Path.GetDirectoryName(x))if((File.Exists(x)||Directory.Exists(x))&&(File.GetAttributes(x)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse point in update path");return path;}
 internal static string? RestoreFullBackup(string install,string backup)
 {
  if(string.IsNullOrEmpty(backup)||!Directory.Exists(backup))throw new IOException("Full backup missing");
  // The current install is moved aside before the backup takes its place; null is returned when no
  // install existed.
  string? movedAside=MoveAsideRequired(install);Directory.Move(backup,install);return movedAside;
 }
 internal static void ApplyDelta(string install,string staging,string backup,IList<string> copies,IList<string> deletes,Action<string,string>? copy=null)
 {
  string[] all=copies.Concat(deletes).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();if(copies.Intersect(deletes,StringComparer.OrdinalIgnoreCase).Any())throw new IOException("Conflicting update entries");
  if(all.Any(RequiresFull))throw new IOException("Full installer required for service-owned files or updater");
  if(Directory.Exists(backup))throw new IOException("Backup must be unique to this attempt");
  // All staged files are verified before anything live is touched.
  foreach(string r in copies)if(!File.Exists(Under(staging,r)))throw new IOException("Staged file missing: "+r);
  Directory.CreateDirectory(backup);HashSet<string> existed=new(StringComparer.OrdinalIgnoreCase);
  // The exclusive open fails if another handle is still open on the file. existed records which
  // paths must be restored rather than deleted on rollback.
  foreach(string rel in all){string live=Under(install,rel);if(File.Exists(live)){using(new FileStream(live,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}string saved=Under(backup,rel);Directory.CreateDirectory(Path.GetDirectoryName(saved)!);File.Copy(live,saved,false);existed.Add(rel);}}
  var touched=new List<string>();
  try{
   // The path is marked touched before copying, so a partly written file is still rolled back.
   foreach(string rel in copies){string dst=Under(install,rel);Directory.CreateDirectory(Path.GetDirectoryName(dst)!);touched.Add(rel);Retry(()=>{if(copy!=null)copy(Under(staging,rel),dst);else File.Copy(Under(staging,rel),dst,true);});}
   foreach(string rel in deletes){touched.Add(rel);Retry(()=>File.Delete(Under(install,rel)));}
  }catch(Exception ex){bool rollbackComplete=true;foreach(string rel in touched.AsEnumerable().Reverse().Distinct(StringComparer.OrdinalIgnoreCase))try{string live=Under(install,rel);Retry(()=>{if(existed.Contains(rel))File.Copy(Under(backup,rel),live,true);else File.Delete(live);});}catch{rollbackComplete=false;}throw new DeltaApplyException(ex,rollbackComplete);}
 }
 /// <summary>
 /// Four tries in total, sleeping 250, 500 and 750 ms between them; the fourth failure propagates.
 /// </summary>
 static void Retry(Action op)
 {
   for(int i=0;;i++)
  {try{op();return;}
   catch(IOException) when(i<3){Thread.Sleep(250*(i+1));}
   catch(UnauthorizedAccessException) when(i<3){Thread.Sleep(250*(i+1));}}
 }
}
internal sealed class DeltaApplyException:IOException
{internal bool RollbackComplete{get;private set;}internal DeltaApplyException(Exception error,bool complete):base("Delta failed; rollback="+(complete?"complete":"incomplete")+": "+error.Message,error){RollbackComplete=complete;}}
