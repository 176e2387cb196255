/*
 * Converts the Windows system power status into a PowerInfo, returning Unknown if the call fails.
 */
using System.Windows.Media;
using Meldevio.Interop;
using Meldevio.Models;
namespace Meldevio.Services;
public sealed class PowerService
{public PowerInfo Read(){if(!NativeMethods.GetSystemPowerStatus(out var ps))return PowerInfo.Unknown;int percent=ps.BatteryLifePercent==255?-1:ps.BatteryLifePercent;return new(){Percent=percent,OnAc=ps.AcLineStatus==1,Charging=(ps.BatteryFlag&8)!=0,Present=percent>=0&&(ps.BatteryFlag&128)==0};}
}public sealed record RunningAppWindow(nint Handle,string Title,ImageSource Icon,bool IsActive);
