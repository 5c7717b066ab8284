/*
 * Lists the three answers to a build notice: build, remove media, or cancel.
 */
namespace DalviTo.Core;

public enum BuildNoticeChoice {
    Build = 0,
    RemoveMedia = 1,
    Cancel = 2
}
