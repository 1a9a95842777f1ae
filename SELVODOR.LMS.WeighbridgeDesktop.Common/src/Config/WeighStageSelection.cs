/*
 * Chooses whether the weigh stage is picked manually or automatically.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public enum WeighStageSelection
{
    Manual,
    Auto
}
