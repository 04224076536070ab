/*
 * Declares a synchronous port that applies one pending mobile change and returns a
 * MobileApplyResult; MobileApplyOutcome lists Applied, Conflict, Rejected and Retry.
 */
namespace ProgressBoard.Application.Mobile;

public enum MobileApplyOutcome { Applied, Conflict, Rejected, Retry }
public interface IMobileApplyTarget { MobileApplyResult Apply(MobilePending change); }
