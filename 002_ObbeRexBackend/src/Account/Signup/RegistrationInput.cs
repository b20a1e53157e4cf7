/*
 * Holds sign-up form values and checks them field by field, throwing ArgumentException with a
 * user-facing message at the first rule that fails. FormatBirthDate and NormalizePhone reshape
 * typed text into the forms Validate expects. Validate takes today's date as a parameter, so the
 * age window depends on the caller. PrintMembers replaces the record's generated member printing
 * so that ToString masks the password.
 */
using System.Globalization;
using System.Text;

namespace ObbeRex.Backend.Account.Signup;

public sealed record RegistrationInput(
    string Email, string Password, string RealName, string BirthDate, string PhoneNumber,
    string Occupation, string OccupationDetail, string AcquisitionSource, string AcquisitionDetail,
    bool AcceptTerms, bool AcceptPrivacy, bool ConfirmAge, bool AcceptEmailMarketing,
    string? SchoolId = null, string? SchoolLevel = null, string? CompanyName = null, string? Workplace = null)
{
    public const string BirthDateError = "잘못된 형식이에요. 2000.01.01의 형식으로 넣어주세요";

    /// <summary>
    /// Keeps ASCII digits only and inserts dots after the 4th and 6th digits: "20000101" gives
    /// "2000.01.01", "200001" gives "2000.01" and "2000" stays as is. Digits past the eighth stay
    /// in the last group, so Validate rejects the result.
    /// </summary>
    public static string FormatBirthDate(string text)
    {
        var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        return digits.Length <= 4 ? digits : digits.Length <= 6 ? $"{digits[..4]}.{digits[4..]}" : $"{digits[..4]}.{digits[4..6]}.{digits[6..]}";
    }

    /// <summary>
    /// Removes every hyphen and space; "010-1234 5678" becomes "01012345678".
    /// </summary>
    public static string NormalizePhone(string text) => text.Replace("-", "").Replace(" ", "").Trim();

    public void Validate(DateOnly today)
    {
        if (!System.Net.Mail.MailAddress.TryCreate(Email.Trim(), out var address) || address.Address != Email.Trim()) throw new ArgumentException("이메일 형식을 확인해 주세요.");
        // The minimum is counted in UTF-16 characters and the maximum in UTF-8 bytes.
        if (Password.Length < 8 || System.Text.Encoding.UTF8.GetByteCount(Password) > 1024) throw new ArgumentException("비밀번호는 8자 이상 입력해 주세요.");
        if (string.IsNullOrWhiteSpace(RealName) || RealName.Length > 100) throw new ArgumentException("이름을 입력해 주세요.");
        // Only the exact pattern with dots and two-digit month and day parses, for example the
        // output of FormatBirthDate.
        if (!DateOnly.TryParseExact(BirthDate, "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var birth)) throw new ArgumentException(BirthDateError);
        // Accepts birth dates from 120 years before today up to 14 years before today, both ends
        // included, so someone turning 14 today passes.
        if (birth > today.AddYears(-14) || birth < today.AddYears(-120)) throw new ArgumentException("회원가입은 만 14세 이상만 가능합니다.");
        var phone = NormalizePhone(PhoneNumber);
        // After normalizing, the number must be 9 to 15 ASCII digits; other punctuation such as
        // "+" or parentheses fails.
        if (phone.Length is < 9 or > 15 || !phone.All(char.IsAsciiDigit)) throw new ArgumentException("휴대전화번호는 숫자로 입력해 주세요. 하이픈은 자동으로 제거됩니다.");
        if (!(new[] { "middle_student", "high_student", "university_student", "homemaker", "freelancer", "employee", "teacher", "instructor", "administrator", "other" }.Contains(Occupation))) throw new ArgumentException("직업을 선택해 주세요.");
        if (Occupation == "other" && (string.IsNullOrWhiteSpace(OccupationDetail) || OccupationDetail.Length > 100)) throw new ArgumentException("기타 직업을 입력해 주세요.");
        // Applies to the three occupations ending in "_student", which need both a school id and a
        // school level.
        if (Occupation.EndsWith("_student") && (string.IsNullOrEmpty(SchoolId) || string.IsNullOrEmpty(SchoolLevel))) throw new ArgumentException("학교를 검색해 선택해 주세요.");
        if (Occupation == "employee" && string.IsNullOrWhiteSpace(CompanyName)) throw new ArgumentException("회사명을 입력해 주세요.");
        if (Occupation is "teacher" or "instructor" && string.IsNullOrWhiteSpace(Workplace)) throw new ArgumentException("근무 기관을 선택해 주세요.");
        // The source must be one of the listed values, and "other" also requires a non-blank
        // detail.
        if (!(new[] { "referral", "website", "app_store", "play_store", "microsoft_store", "poster", "school_program", "other" }.Contains(AcquisitionSource)) || (AcquisitionSource == "other" && string.IsNullOrWhiteSpace(AcquisitionDetail))) throw new ArgumentException("어떻게 알게 되셨는지 입력해 주세요.");
        if (!AcceptTerms || !AcceptPrivacy || !ConfirmAge) throw new ArgumentException("필수 약관과 연령 확인을 선택해 주세요.");
    }

    /// <summary>
    /// The record's generated ToString calls this, so the password appears as "***" while every
    /// other field, including name and phone, is printed as entered.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Email = ").Append(Email);
        builder.Append(", Password = ***");
        builder.Append(", RealName = ").Append(RealName);
        builder.Append(", BirthDate = ").Append(BirthDate);
        builder.Append(", PhoneNumber = ").Append(PhoneNumber);
        builder.Append(", Occupation = ").Append(Occupation);
        builder.Append(", OccupationDetail = ").Append(OccupationDetail);
        builder.Append(", AcquisitionSource = ").Append(AcquisitionSource);
        builder.Append(", AcquisitionDetail = ").Append(AcquisitionDetail);
        builder.Append(", AcceptTerms = ").Append(AcceptTerms);
        builder.Append(", AcceptPrivacy = ").Append(AcceptPrivacy);
        builder.Append(", ConfirmAge = ").Append(ConfirmAge);
        builder.Append(", AcceptEmailMarketing = ").Append(AcceptEmailMarketing);
        builder.Append(", SchoolId = ").Append(SchoolId);
        builder.Append(", SchoolLevel = ").Append(SchoolLevel);
        builder.Append(", CompanyName = ").Append(CompanyName);
        builder.Append(", Workplace = ").Append(Workplace);
        return true;
    }
}
