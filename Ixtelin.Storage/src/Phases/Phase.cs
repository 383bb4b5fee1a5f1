/*
 * Lists lifecycle phases; Idle is 0 and so is the default value.
 */
namespace Phases {

  internal enum Phase {
    Idle = 0,
    Starting = 1,
    Running = 2,
    Pausing = 3,
    Paused = 4,
    Stopping = 5,
    Stopped = 6
  }
}
