/*
 * Parses and orders dotted numeric versions of three or four non-negative parts, with a missing
 * fourth part set to zero.
 */
namespace QuataNo.RealLauncher.Update;

public readonly record struct UpdateVersion(int Major, int Minor, int Patch, int Revision) : IComparable<UpdateVersion>
{
    public static UpdateVersion Parse(string value)
    {
        // "1.2.3-beta" and "1.2.3+build" are both rejected here.
        if (value.Contains('+') || value.Contains('-'))
        {
            throw new UpdateSecurityException($"시험판 또는 빌드 메타데이터 버전은 지원하지 않습니다: {value}");
        }

        var parts = value.Split('.');
        // "1.2" has two parts and fails; "1.2.3" passes with Revision 0.
        if (parts.Length is < 3 or > 4
            || !parts.All(part => int.TryParse(part, out var number) && number >= 0))
        {
            throw new UpdateSecurityException($"버전 형식이 올바르지 않습니다: {value}");
        }

        return new UpdateVersion(
            int.Parse(parts[0]),
            int.Parse(parts[1]),
            int.Parse(parts[2]),
            parts.Length == 4 ? int.Parse(parts[3]) : 0);
    }

    /// <summary>
    /// The first nonzero component comparison decides the order, or 0 if all match; 1.10.0 against
    /// 1.9.5 is positive because 10 exceeds 9.
    /// </summary>
    public int CompareTo(UpdateVersion other) =>
        new[]
        {
            Major.CompareTo(other.Major),
            Minor.CompareTo(other.Minor),
            Patch.CompareTo(other.Patch),
            Revision.CompareTo(other.Revision),
        }.FirstOrDefault(value => value != 0);

    public override string ToString() => $"{Major}.{Minor}.{Patch}.{Revision}";
}
