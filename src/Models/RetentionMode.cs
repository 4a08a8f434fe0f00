/*
 * Three retention strategies: by age, by disk size, or by entry count.
 */
namespace WelriDor.Models;

public enum RetentionMode
{
    ByTime,
    ByDiskSize,
    ByEntryCount,
}
