/*
 * Wraps the registration endpoints: capability lookup, email existence check and manual account
 * creation. RegisterAsync validates input locally, then requires the capabilities to enable manual
 * registration and list "windows" among its clients before posting the account.
 */
using System.Text.Json.Nodes;
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Account.Signup;

/// <summary>데스크톱 가입 화면에 필요한 서버 RPC만 래핑한다.</summary>
public sealed class RegistrationService(AppServiceClient api)
{
    /// <summary>현재 서버가 직접 가입·OAuth·이메일 재전송을 허용하는지 직접 조회한다.</summary>
    public async Task<JsonNode> ReadCapabilitiesAsync(CancellationToken cancellation) => await api.SendAsync(
        "v3/registration/capabilities", null, null, cancellation, null);

    /// <summary>API key가 필요할 수 있는 Supabase 공개 endpoint 대신 서버 안내만 사용한다.</summary>
    public async Task<bool> CheckEmailAsync(string email, CancellationToken cancellation)
    {
        // Only an '@' is required, and the trimmed address is what is sent.
        if (!email.Contains('@')) throw new ArgumentException("이메일을 입력해 주세요.");
        // The result is the response's exists flag.
        return ServerJson.Flag(await api.SendAsync(
            "v3/registration/email-check", HttpMethod.Post, new { email = email.Trim() }, cancellation), "exists");
    }

    /// <summary>계정 생성만 담당하는 서버 트랜잭션을 호출하고 성공 보고를 엄격히 검증한다.</summary>
    public async Task RegisterAsync(
        RegistrationInput input, Guid requestId, CancellationToken cancellation)
    {
        // Validation is done against the local calendar date at the time of the call.
        input.Validate(DateOnly.FromDateTime(DateTime.Today));
        // Capabilities are fetched again on every attempt rather than cached.
        var capabilities = await ReadCapabilitiesAsync(cancellation);
        // Both conditions must hold: manual registration enabled and "windows" among the allowed
        // clients; otherwise nothing is posted.
        if (!ServerJson.Flag(capabilities, "manual_registration_enabled") ||
            !ServerJson.Items(capabilities, "manual_registration_clients")
                .Any(x => x!.GetValue<string>() == "windows"))
            throw new InvalidOperationException("Windows 직접 가입의 서버 호환 변경이 아직 반영되지 않았습니다. 기존 계정 로그인은 사용할 수 있습니다.");
        // Dots in the birth date become hyphens, the phone number is normalised, occupationDetail
        // is sent only for "other", and confirmAge14 is always false.
        var response = await api.SendAsync("v3/registration/manual-account", HttpMethod.Post, new
        {
            source = "windows", email = input.Email.Trim(), password = input.Password,
            profile = new
            {
                realName = input.RealName.Trim(), birthDate = input.BirthDate.Replace('.', '-'),
                phoneNumber = RegistrationInput.NormalizePhone(input.PhoneNumber)
            },
            occupation = input.Occupation,
            occupationDetail = input.Occupation == "other" ? input.OccupationDetail : null,
            schoolId = input.SchoolId, schoolLevel = input.SchoolLevel,
            companyName = input.CompanyName, workplace = input.Workplace,
            acquisitionSource = input.AcquisitionSource, acquisitionDetail = input.AcquisitionDetail,
            acceptTerms = input.AcceptTerms, acceptPrivacy = input.AcceptPrivacy,
            confirmAge14 = false, acceptEmailMarketing = input.AcceptEmailMarketing,
            documentVersion = "registration-2026-10-11", requestId
        }, cancellation);
        // Success needs both account_created and email_confirmation_required set to true; any
        // other combination throws.
        if (!ServerJson.Flag(response, "account_created") ||
            !ServerJson.Flag(response, "email_confirmation_required"))
            throw new InvalidDataException("가입과 이메일 확인 대기 상태를 확인하지 못했습니다.");
    }
}
