/*
 * Kinds of events written to audit.log, covering self-tests, NAS connection, vault use, licence
 * checks and transfers.
 */
namespace EvlaVio.Core.Services;

/// <summary>What a line of audit.log records.</summary>
public enum AuditEvent
{
    SelfTestPassed,
    SelfTestFailed,
    NasConnected,
    IncompleteUploadsRemoved,
    VaultCreated,
    VaultUnlocked,
    UnlockFailed,
    VaultLocked,
    PasswordChanged,
    VaultVerified,
    EntriesPruned,
    LicenseChecked,
    LicenseActivated,
    LicenseRejected,
    LicenseDeactivated,
    TransferCompleted,
}
