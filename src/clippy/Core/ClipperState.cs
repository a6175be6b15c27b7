/*
 * Names five clipper states: idle, arming, armed, saving and error.
 */
namespace clippy.Core;

public enum ClipperState { Idle, Arming, Armed, Saving, Error }
