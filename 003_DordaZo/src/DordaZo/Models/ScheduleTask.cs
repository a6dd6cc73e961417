/*
 * Plain data holder for one scheduled task: text fields for identity, type, target device, timing
 * and notes, plus an integer status and restriction flag, with no logic.
 */
using System.Threading.Tasks;

namespace DordaZo.Models;

public class ScheduleTask
{
	public string TaskId { get; set; }
	public string TaskType { get; set; }
	public string TaskDeviceModel { get; set; }
    public string TaskAndroidVer { get; set; }
    public string TaskDateTime { get; set; }
    public string TaskInfo { get; set; }
	public int TaskStatus { get; set; }
	public string TaskRemarks { get; set; }
	public string TaskRestrictTimeBegin { get; set; }
	public string TaskRestrictTimeEnd { get; set; }
	public int IsRestrictTimeApplied { get; set; }
}
