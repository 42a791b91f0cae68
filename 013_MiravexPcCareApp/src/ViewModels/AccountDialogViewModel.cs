using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.Licensing;
using System.Threading.Tasks;
namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// Drives the create-account and sign-in sheet: a details step, then a six-digit-code step. One sheet serves both modes, and the
/// "change email" / "a new name is needed" cases come back as different stages rather than different dialogs.
/// </summary>
public sealed class AccountDialogViewModel : ObservableObject
{
	public const string RegisterTitle = "Try all Miravex PC Care features free for 7 days.";
	public const string RegisterDescription = "No card required. After 7 days, a subscription is required to continue using the app's tools. One user account covers one registered PC.";
	public const string RegisterButton = "Create account";
	public const string NotNowText = "Not now";
	public const string PhonePurpose = "So our support team can identify your account when you call and contact you about your account or subscription if needed. We never use it for marketing calls or texts.";
	public const string AgeHeading = "Help us make Miravex work better for you";
	public const string AgeLabel = "Age group — optional";
	public const string AgeExplanation = "Helps us personalize the app and support guidance in future updates.";
	public const string AgeAndPhoneNote = "Answering doesn't sign you up for any messages, and doesn't change your trial or price.";
	private readonly AccountService _accounts;
	private readonly System.Windows.Threading.DispatcherTimer _timer;
	private AccountMode _mode;
	private bool _codeStep;
	private bool _needsName;
	private string? _ageGroup;
	private string? _nameError;
	private string? _emailError;
	private string? _phoneError;
	private string? _codeError;
	private string? _generalError;
	private string? _info;
	private bool _isBusy;
	private int _resendSeconds;
	private string _name = "";
	private string _email = "";
	private string _phoneNumber = "";
	/// <summary>
	/// Defaults the calling code from the system's current region, so the user usually needn't pick
	/// a country.
	/// </summary>
	private CallingCode _phoneCountry = PhoneNumbers.DefaultFor(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
	private string _code = "";

	public AccountDialogViewModel(AccountService accounts, AccountMode mode)
	{
		_accounts = accounts;
		_mode = mode;
		_timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		// Counts down by one each second, never below zero, and stops itself at zero, which
		// re-enables ResendCommand.
		_timer.Tick += (_, _) =>
		{
			ResendSeconds = Math.Max(0, ResendSeconds - 1);
			if (ResendSeconds == 0) _timer.Stop();
		};

		SendCodeCommand = new AsyncRelayCommand(SendCodeAsync, () => !IsBusy);
		// Counts ASCII digits, so a code typed with spaces or dashes still enables Verify once six
		// digits are present.
		VerifyCommand = new AsyncRelayCommand(VerifyAsync, () => !IsBusy && Code.Count(char.IsAsciiDigit) == 6);
		ResendCommand = new AsyncRelayCommand(SendCodeAsync, () => !IsBusy && ResendSeconds == 0);
		SwitchModeCommand = new RelayCommand(() => { Mode = Mode == AccountMode.Register ? AccountMode.SignIn : AccountMode.Register; ClearErrors(); }, () => !IsBusy);
		// Returns to the details step and discards the code and the "needs a name" state, so the
		// next send starts over for the edited email.
		ChangeEmailCommand = new RelayCommand(() => { CodeStep = false; NeedsName = false; Code = ""; ClearErrors(); }, () => !IsBusy);
		ClearAgeGroupCommand = new RelayCommand(() => AgeGroup = null, () => AgeGroup != null);
	}

	/// <summary>Raised when verification succeeds and the window should close.</summary>
	public event System.EventHandler? Completed;

	/// <summary>True when verifying signed into an account that already existed rather than creating one.</summary>
	public bool ExistingAccount { get; private set; }

	/// <summary>The trial, when verifying was what started one.</summary>
	public TrialInfo? Trial { get; private set; }
	public AccountMode Mode
	{
		get => _mode;
		private set
		{
			if (Set(ref _mode, value))
			{
				// Every text that depends on the mode is re-raised, since the bindings cannot see
				// the dependency themselves.
				Raise(nameof(IsRegister), nameof(IsSignIn), nameof(Title), nameof(Intro), nameof(SwitchText), nameof(ShowNameFields), nameof(PrimaryText), nameof(FinePrint));
			}
		}
	}
	public bool IsRegister => Mode == AccountMode.Register;
	public bool IsSignIn => Mode == AccountMode.SignIn;

	public string Title => CodeStep ? "Check your email" : IsRegister ? RegisterTitle : "Sign in";
	public string Intro => IsRegister
		? RegisterDescription
		: "Use the email address you registered with. We'll email you a code, so there's no password to remember.";
	public string SwitchText => IsRegister ? "I already have an account — sign in" : "I'm new — create an account";
	public string FinePrint => IsRegister
		? "We'll email you a 6-digit code to verify your address. There's no password and no card: the trial doesn't charge you or start a subscription. It starts on this PC once your email is verified."
		: "We'll email you a 6-digit code. There's no password. Signing in on your registered PC restores access.";

	public bool CodeStep { get => _codeStep; private set { if (Set(ref _codeStep, value)) Raise(nameof(DetailsStep), nameof(Title), nameof(ShowNameFields), nameof(PrimaryText), nameof(CodeSentText)); } }
	public bool DetailsStep => !CodeStep;
	public bool NeedsName { get => _needsName; private set { if (Set(ref _needsName, value)) Raise(nameof(ShowNameFields), nameof(PrimaryText)); } }

	/// <summary>Name fields show on the register details step, and on the code step when the email turned out to have no account yet.</summary>
	public bool ShowNameFields => (IsRegister && DetailsStep) || (CodeStep && NeedsName);
	/// <summary>
	/// A sign-in that found no account shows the register label, because that verify also creates
	/// the account.
	/// </summary>
	public string PrimaryText => CodeStep
		? (NeedsName ? RegisterButton : IsRegister ? "Verify & start my trial" : "Verify")
		: IsRegister ? RegisterButton : "Send code";
	public string CodeSentText => $"We sent a 6-digit code to {Email.Trim()}. It expires in 10 minutes. If you don't see it, check your junk or spam folder.";

	public string Name { get => _name; set => Set(ref _name, value); }
	public string Email { get => _email; set => Set(ref _email, value); }

	public IReadOnlyList<CallingCode> Countries => PhoneNumbers.Countries;

	/// <summary>
	/// A null from the picker is ignored and the current country is kept, so Phone always has a
	/// calling code.
	/// </summary>
	public CallingCode PhoneCountry { get => _phoneCountry; set => Set(ref _phoneCountry, value ?? _phoneCountry); }

	public string PhoneNumber { get => _phoneNumber; set => Set(ref _phoneNumber, value); }

	/// <summary>The full number, with the country's code in front. What is sent and checked.</summary>
	public string Phone => PhoneNumbers.Compose(PhoneCountry, PhoneNumber);

	/// <summary>
	/// Optional — <c>null</c> until somebody picks one. One shared field across the three options; choosing one clears the
	/// other two, which stops the <see cref="AgeUnder50"/>/<see cref="Age50OrOlder"/>/<see cref="AgePreferNotToSay"/> radio
	/// bindings from each flipping whatever the others had set.
	/// </summary>
	public string? AgeGroup { get => _ageGroup; set { if (Set(ref _ageGroup, value)) { Raise(nameof(AgeUnder50), nameof(Age50OrOlder), nameof(AgePreferNotToSay), nameof(HasAgeGroup)); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } } }
	public bool HasAgeGroup => AgeGroup != null;
	public bool AgeUnder50 { get => AgeGroup == "under_50"; set => ChooseAge("under_50", value); }
	public bool Age50OrOlder { get => AgeGroup == "50_or_older"; set => ChooseAge("50_or_older", value); }
	public bool AgePreferNotToSay { get => AgeGroup == "prefer_not_to_say"; set => ChooseAge("prefer_not_to_say", value); }
	/// <summary>
	/// Only a true value is acted on; the false that WPF pushes to the radio that just lost its
	/// selection is dropped, so it cannot wipe the new choice.
	/// </summary>
	private void ChooseAge(string value, bool chosen) { if (chosen) AgeGroup = value; }

	public string Code
	{
		get => _code;
		// Requery is forced because VerifyCommand's ability depends on the digit count of the
		// code.
		set { if (Set(ref _code, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
	}

	public string? NameError { get => _nameError; private set => Set(ref _nameError, value); }
	public string? EmailError { get => _emailError; private set => Set(ref _emailError, value); }
	public string? PhoneError { get => _phoneError; private set => Set(ref _phoneError, value); }
	public string? CodeError { get => _codeError; private set => Set(ref _codeError, value); }
	public string? GeneralError { get => _generalError; private set => Set(ref _generalError, value); }
	public string? Info { get => _info; private set => Set(ref _info, value); }

	public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } }

	public int ResendSeconds { get => _resendSeconds; private set { if (Set(ref _resendSeconds, value)) { Raise(nameof(ResendText)); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } } }

	public string ResendText => ResendSeconds <= 0 ? "Send a new code" : $"Send a new code ({ResendSeconds} s)";

	public AsyncRelayCommand SendCodeCommand { get; }
	public AsyncRelayCommand VerifyCommand { get; }
	public AsyncRelayCommand ResendCommand { get; }
	public ICommand SwitchModeCommand { get; }
	public ICommand ChangeEmailCommand { get; }
	public ICommand ClearAgeGroupCommand { get; }

	/// <summary>Lets the window move the keyboard to a specific field — the code after sending, the name when there isn't one yet.</summary>
	public event System.EventHandler<string>? FocusRequested;

	/// <summary>The button's Enter handler when nothing else claims it — which of the two it does depends which step is showing.</summary>
	public System.Threading.Tasks.Task PrimaryAsync() => CodeStep ? VerifyCommand.ExecuteAsync(null) : SendCodeCommand.ExecuteAsync(null);

	private bool CheckPhone()
	{
		// Compose returning an empty string means nothing was typed; null means something was
		// typed but not a valid number.
		switch (Phone)
		{
			case "":
				ShowProblem("phone_required", "Please enter your phone number. So our support team can identify your account when you call and contact you about your account or subscription if needed. We never use it for marketing calls or texts.");
				return false;
			case null:
				ShowProblem("invalid_phone", "That phone number doesn't look complete. Check the country code and the number, like +1 202 555 0199 or +44 20 7946 0958.");
				return false;
			default:
				return true;
		}
	}

	private async Task SendCodeAsync()
	{
		ClearErrors();
		// Phone is only required when registering; sign-in sends neither name nor phone.
		if (IsRegister && !CheckPhone()) return;
		IsBusy = true;
		try
		{
			// Name, phone and age group go only with a registration; the sign-in request sends
			// null for each.
			var result = await _accounts.StartAsync(Mode, Email, IsRegister ? Name : null, IsRegister ? Phone : null, CancellationToken.None, IsRegister ? AgeGroup : null);
			// The method returns inside try, so the finally still clears IsBusy on failure.
			if (result.Succeeded == false) { ShowProblem(result.ErrorCode, result.Message); return; }
			CodeStep = true;
			Info = null;
			// At least one second, so the timer always runs and a zero from the server cannot
			// leave the countdown stopped at 0 before starting.
			ResendSeconds = Math.Max(1, result.Value!.ResendAfterSeconds);
			_timer.Start();
			FocusRequested?.Invoke(this, "Code");
		}
		finally { IsBusy = false; }
	}

	private async Task VerifyAsync()
	{
		ClearErrors();
		// Only the no-account path needs a phone at verify time; a plain verify skips the check.
		if (NeedsName && !CheckPhone()) return;
		IsBusy = true;
		try
		{
			var result = await _accounts.VerifyAsync(Email, Code, NeedsName ? Name : null, NeedsName ? Phone : null, CancellationToken.None, NeedsName ? AgeGroup : null);
			if (result.Succeeded)
			{
				_timer.Stop();
				// Completed is raised only after ExistingAccount and Trial are set, so handlers
				// can read both.
				ExistingAccount = result.Value!.ExistingAccount;
				Trial = result.Value.Trial;
				Completed?.Invoke(this, System.EventArgs.Empty);
			}
			else if (result.ErrorCode == "no_account")
			{
				// Stays on the code step: the same code is sent again with the name and phone to
				// create the account.
				NeedsName = true;
				Info = "There's no account for this email address yet. Enter your name and phone number to create one with the same code.";
				FocusRequested?.Invoke(this, "Name");
			}
			else
			{
				ShowProblem(result.ErrorCode, result.Message);
			}
		}
		finally { IsBusy = false; }
	}

	/// <summary>
	/// Where a server problem lands — right under the field it's about, not only at the top of the sheet, which someone already
	/// halfway down the form can't see. Anything else has no field to belong to.
	/// </summary>
	private void ShowProblem(string? code, string? message)
	{
		switch (code)
		{
			case "invalid_email": EmailError = message; FocusRequested?.Invoke(this, "Email"); break;
			case "invalid_name": NameError = message; FocusRequested?.Invoke(this, "Name"); break;
			case "invalid_phone":
			case "phone_required": PhoneError = message; FocusRequested?.Invoke(this, "Phone"); break;
			case "invalid_code":
			case "code_expired":
			case "wrong_code": CodeError = message; FocusRequested?.Invoke(this, "Code"); break;
			default: GeneralError = message; break;
		}
	}

	/// <summary>
	/// Info is left alone, so the "no account yet" notice survives a retry.
	/// </summary>
	private void ClearErrors() => NameError = EmailError = PhoneError = CodeError = GeneralError = null;
}
