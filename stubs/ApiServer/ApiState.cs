// 替身：乐享工具箱服务器的内存数据——账号、验证码、登录令牌、扫码会话、反馈与漂流瓶。
// 会员属于计费，替身中每个账号都不是会员；只有测试自己在进程内调用 SetMember 才能改变。
using System.Security.Cryptography;

namespace ApiServer;

public sealed class Account
{
    public int Id { get; init; }
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Password { get; set; } = "";
    public bool IsMember { get; set; }
    /// <summary>程序显示的账号：手机号，邮箱注册的账号用邮箱。</summary>
    public string Display => Phone != "" ? Phone : Email;
}

public sealed class Post
{
    public int Id { get; init; }
    public int AccountId { get; init; }
    public string Phone { get; init; } = "";
    public string Content { get; init; } = "";
    public string Status { get; set; } = "pending";
    public DateTime CreatedAt { get; init; } = DateTime.Now;
}

public sealed class QrSession
{
    public string Id { get; init; } = "";
    public string Status { get; set; } = "pending";
    public DateTime Expire { get; init; }
    public string Token { get; set; } = "";
    public Account? Account { get; set; }
}

public sealed class ApiState
{
    private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private readonly Dictionary<string, (string Code, DateTime Expire)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Account> _accounts = new();
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly Dictionary<string, QrSession> _qr = new();
    public List<Post> Feedbacks { get; } = new();
    public List<Post> Bottles { get; } = new();

    /// <summary>所有读写都在这把锁内进行。</summary>
    public object Gate => _gate;

    /// <summary>生成 6 位验证码，保存 5 分钟；本机不发短信或邮件，验证码打印在控制台。</summary>
    public void SendCode(string account)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate) _codes[account] = (code, DateTime.Now + CodeLife);
        Console.WriteLine($"[验证码] {account}: {code}");
    }

    /// <summary>验证码正确且未过期时用掉它。</summary>
    public bool TakeCode(string account, string code)
    {
        lock (_gate)
        {
            if (!_codes.TryGetValue(account, out var c) || c.Code != code || c.Expire < DateTime.Now) return false;
            _codes.Remove(account);
            return true;
        }
    }

    /// <summary>最近发给该账号、还未用掉的验证码（相当于控制台上打印的那一条）。</summary>
    public string? LatestCode(string account)
    {
        lock (_gate) return _codes.TryGetValue(account, out var c) ? c.Code : null;
    }

    public Account? Find(string account)
    {
        if (account == "") return null;
        lock (_gate)
            return _accounts.FirstOrDefault(a => a.Phone == account
                                                 || a.Email.Equals(account, StringComparison.OrdinalIgnoreCase) && a.Email != "");
    }

    public Account Register(string phone, string email, string password)
    {
        lock (_gate)
        {
            var a = new Account { Id = _accounts.Count + 1, Phone = phone, Email = email, Password = password };
            _accounts.Add(a);
            return a;
        }
    }

    public string IssueToken(Account a)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (_gate) _tokens[token] = a;
        return token;
    }

    /// <summary>请求头 Authorization: Bearer 对应的账号；令牌未知时为 null（程序视为登录过期）。</summary>
    public Account? UserOf(HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_gate) return _tokens.GetValueOrDefault(h[7..].Trim());
    }

    /// <summary>仅供测试在进程内调用：把账号设为会员或非会员。</summary>
    public void SetMember(string account, bool member)
    {
        var a = Find(account) ?? throw new InvalidOperationException("账号不存在: " + account);
        lock (_gate) a.IsMember = member;
    }

    public QrSession NewQrSession()
    {
        var s = new QrSession { Id = Guid.NewGuid().ToString("N"), Expire = DateTime.Now.AddMinutes(5) };
        lock (_gate) _qr[s.Id] = s;
        return s;
    }

    /// <summary>扫码会话；等待中的会话过期后状态变为 expired。</summary>
    public QrSession? Qr(string id)
    {
        lock (_gate)
        {
            if (!_qr.TryGetValue(id, out var s)) return null;
            if (s.Status == "pending" && s.Expire < DateTime.Now) s.Status = "expired";
            return s;
        }
    }
}
