/*
 * Lists the mascot's five display states, from idle to error.
 */
namespace clippy.UI.Mascot;

public enum MascotState { Idle, Recording, Saving, Saved, Error }
