/*
 * Outcomes of an install run; Idle, the zero default, holds until a run sets one.
 */
namespace Ixtelin.AIOInstallManager {
    public enum AIOInstallCompeletionStatus {
        Idle = 0,
        Success,
        Failed,
        UnsupportedOS
    }
}
