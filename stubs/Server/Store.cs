// Stand-in for the school API server: the in-memory state of the one school it serves.
// Each area's routes file adds its own lists to this partial class; Gate guards all of them.
using MidaLix.Services;

namespace MidaLix.Server;

public class UserRec
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "owner";
    public List<string> Permissions { get; set; } = new();
    public int? ScopeStageId { get; set; }
    public int? ScopeClassId { get; set; }
}

public partial class Store
{
    public readonly object Gate = new();
    public readonly List<UserRec> Users = new();
    private readonly Dictionary<string, UserRec> _tokens = new();
    private int _nextId = 1;

    public string SchoolName = "مدرسة النموذج";
    /// <summary>Billing stand-in: the subscription has ended; only a test's own call may renew it.</summary>
    public string SubscriptionType = "sms";
    public DateTime SubscriptionEnd = DateTime.UtcNow.Date.AddDays(-1);
    public int SmsBalance;

    public Store(string user, string password)
    {
        Users.Add(new UserRec { Id = NextId(), Username = user, Password = password, Name = "مدير النظام", Role = "owner" });
        SeedAccount(); SeedPeople(); SeedAttendance(); SeedMessaging(); SeedReports();
    }

    /// <summary>One id sequence for every record the server creates.</summary>
    public int NextId() => Interlocked.Increment(ref _nextId);

    public UserRec? UserByToken(string token) { lock (Gate) return _tokens.GetValueOrDefault(token); }

    public SessionDto? Login(string username, string password)
    {
        lock (Gate)
        {
            var u = Users.FirstOrDefault(x => x.Username == username && x.Password == password);
            if (u == null) return null;
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = u;
            var s = Session(u);
            s.Token = token;
            return s;
        }
    }

    public SessionDto Session(UserRec u) => new()
    {
        UserName = u.Name, Role = u.Role, Permissions = u.Permissions.ToList(),
        ScopeStageId = u.ScopeStageId, ScopeClassId = u.ScopeClassId, SchoolName = SchoolName,
        SubscriptionType = SubscriptionType, SubscriptionEnd = SubscriptionEnd, SmsBalance = SmsBalance,
    };

    // Seed data of each area (stages, reference data), run once at start in this order; each area
    // implements its own in its Store.<Area>.cs.
    partial void SeedAccount();
    partial void SeedPeople();
    partial void SeedAttendance();
    partial void SeedMessaging();
    partial void SeedReports();
}
