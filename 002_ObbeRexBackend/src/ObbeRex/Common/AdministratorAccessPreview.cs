/*
 * Layers an administrator-only preview mode over the real session. The properties report the
 * account and permissions as the chosen mode would see them, and the real session is never
 * changed. Each mode switch, and each change raised by the real session, does the same steps: it
 * increments revision, installs a fresh cancellation token, cancels the old one and raises
 * Changed. Work started under one mode can be tied to cancellation and checked with
 * verify_revision, so a later switch cancels or rejects it.
 */
namespace ObbeRex.Common;

using ObbeRex.Backend.Account.Login;

/// <summary>
/// Gates a signed-in administrator's display-only preview without changing
/// the server's actual account role or entitlement.
/// </summary>
public sealed class AdministratorAccessPreview : IDisposable
{
	private readonly UserSession actualSession;
	private CancellationTokenSource viewCancellationSource = new();
	/// <summary>
	/// The token is cached because reading Token from a disposed source throws, and the source is
	/// disposed on every switch and on Dispose.
	/// </summary>
	private CancellationToken viewCancellationToken;
	private bool disposed;

	public AdministratorAccessPreview(UserSession session)
	{
		this.actualSession = session;
		this.viewCancellationToken = this.viewCancellationSource.Token;
		this.actualSession.Changed += this.OnActualSessionChanged;
	}

	public event EventHandler? Changed;

	public string mode { get; private set; } = "all_access";

	public long revision { get; private set; }

	public CancellationToken cancellation => this.viewCancellationToken;

	/// <summary>
	/// The preview applies only while the real account is an administrator with a token and the
	/// mode is not all_access. Otherwise every property reflects the real session.
	/// </summary>
	public bool is_active
		=> this.actualSession.Account?.IsAdministrator == true && !string.IsNullOrEmpty(this.actualSession.AccessToken) && this.mode != "all_access";

	public Account? visible_account
	{
		get
		{
			if (!this.is_active) return this.actualSession.Account;
			if (this.mode == "signed_out") return null;
			// The free, basic, annual and plus modes all show a copy of the real account with Role
			// set to student, and the mode itself is not stored in that account.
			return this.actualSession.Account! with { Role = "student" };
		}
	}

	public bool effective_signed_in => this.visible_account is not null && !string.IsNullOrEmpty(this.actualSession.AccessToken);

	public bool can_view_own_data => this.effective_signed_in;

	/// <summary>
	/// Administrative permissions are off while a preview is active. For example, in mode free an
	/// administrator who can really read administration gets false here.
	/// </summary>
	public bool can_read_administration
		=> !this.is_active && this.effective_signed_in && this.actualSession.Account?.CanReadAdministration == true;

	public bool can_manage_operations
		=> !this.is_active && this.effective_signed_in && this.actualSession.Account?.IsAdministrator == true;

	public bool can_publish_community_notices => this.can_manage_operations;

	public void change_mode(string requested_mode)
	{
		ObjectDisposedException.ThrowIf(this.disposed, this);
		if (this.actualSession.Account?.IsAdministrator != true || string.IsNullOrEmpty(this.actualSession.AccessToken))
			throw new UnauthorizedAccessException("관리자만 회원 권한 미리보기를 사용할 수 있습니다.");
		if (requested_mode is not ("all_access" or "signed_out" or "free" or "basic" or "annual" or "plus"))
			throw new ArgumentException("지원하지 않는 회원 권한 미리보기입니다.", nameof(requested_mode));
		// Choosing the current mode again does nothing: the revision is not bumped and nothing is
		// cancelled.
		if (this.mode == requested_mode) return;

		// The new source, mode and revision are set before the old source is cancelled. Callbacks
		// run by Cancel therefore already see the new state.
		CancellationTokenSource replaced = this.viewCancellationSource;
		this.viewCancellationSource = new CancellationTokenSource();
		this.viewCancellationToken = this.viewCancellationSource.Token;
		this.mode = requested_mode;
		this.revision++;
		try { replaced.Cancel(); } finally { replaced.Dispose(); }
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	public void verify_revision(long expected_revision)
	{
		// Example: code captures revision 3, then a switch to plus makes it 4, so
		// verify_revision(3) throws OperationCanceledException.
		if (this.disposed || this.revision != expected_revision)
			throw new OperationCanceledException("회원 권한 미리보기 상태가 변경되었습니다.");
	}

	/// <summary>
	/// Any change raised by the real session drops the preview back to all_access and cancels work
	/// started under the old view.
	/// </summary>
	private void OnActualSessionChanged(object? sender, EventArgs arguments)
	{
		if (this.disposed) return;
		CancellationTokenSource replaced = this.viewCancellationSource;
		this.viewCancellationSource = new CancellationTokenSource();
		this.viewCancellationToken = this.viewCancellationSource.Token;
		this.mode = "all_access";
		this.revision++;
		try { replaced.Cancel(); } finally { replaced.Dispose(); }
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	public void Dispose()
	{
		if (this.disposed) return;
		this.disposed = true;
		this.actualSession.Changed -= this.OnActualSessionChanged;
		try { this.viewCancellationSource.Cancel(); } finally { this.viewCancellationSource.Dispose(); }
	}
}
