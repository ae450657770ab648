// 替身：乐享工具箱服务器的账号接口——验证码、注册、四种登录、找回密码、个人资料、扫码登录。
// 登录是普通替身：不发短信或邮件，验证码打印在控制台。
using System.Text.Json;
using static ApiServer.Reply;

namespace ApiServer;

internal static class AccountApi
{
    public static void Map(RouteGroupBuilder api, ApiState s)
    {
        api.MapPost("/send-code", (JsonElement b) => SendCode(s, Str(b, "phone")));
        api.MapPost("/send-email-code", (JsonElement b) => SendCode(s, Str(b, "email")));

        api.MapPost("/register", (JsonElement b) =>
        {
            string phone = Str(b, "phone"), email = Str(b, "email"), password = Str(b, "password");
            var account = phone != "" ? phone : email;
            if (account == "") return Fail(400, "请输入手机号或邮箱");
            if (password.Length < 6) return Fail(400, "密码至少6位");
            if (s.Find(account) != null) return Fail(409, "该账号已注册，请直接登录");
            if (!s.TakeCode(account, Str(b, "code"))) return Fail(400, "验证码错误或已过期");
            return SignedIn(s, s.Register(phone, email, password));
        });

        api.MapPost("/login-password", (JsonElement b) => LoginPassword(s, Str(b, "phone"), Str(b, "password")));
        api.MapPost("/login-email-password", (JsonElement b) => LoginPassword(s, Str(b, "email"), Str(b, "password")));
        api.MapPost("/login", (JsonElement b) => LoginCode(s, Str(b, "phone"), Str(b, "code")));
        api.MapPost("/login-email-code", (JsonElement b) => LoginCode(s, Str(b, "email"), Str(b, "code")));

        api.MapPost("/forgot-password", (JsonElement b) =>
        {
            var account = Str(b, "phone") != "" ? Str(b, "phone") : Str(b, "email");
            var password = Str(b, "newPassword");
            var a = s.Find(account);
            if (a == null) return Fail(404, "账号不存在");
            if (password.Length < 6) return Fail(400, "新密码至少6位");
            if (!s.TakeCode(account, Str(b, "code"))) return Fail(400, "验证码错误或已过期");
            lock (s.Gate) a.Password = password;
            return Ok();
        });

        api.MapGet("/user/profile", (HttpContext c) => s.UserOf(c) is { } a
            ? Ok(new { phone = a.Display, email = a.Email, nickname = "", is_member = a.IsMember ? 1 : 0 })
            : Expired());

        // ---- 扫码登录：电脑端生成会话并轮询，已登录的手机端确认 ----
        api.MapPost("/qrcode/generate", () => Ok(new { session_id = s.NewQrSession().Id }));

        api.MapGet("/qrcode/status/{id}", (string id) =>
        {
            var q = s.Qr(id);
            if (q == null) return Fail(404, "会话不存在");
            lock (s.Gate)
                return q.Status == "confirmed"
                    ? Ok(new { status = q.Status, token = q.Token, user = User(q.Account!) })
                    : Ok(new { status = q.Status });
        });

        api.MapPost("/qrcode/cancel", (JsonElement b) =>
        {
            var q = s.Qr(Str(b, "sessionId"));
            if (q == null) return Fail(404, "会话不存在");
            lock (s.Gate) if (q.Status == "pending") q.Status = "cancelled";
            return Ok();
        });

        api.MapPost("/qrcode/confirm", (HttpContext c, JsonElement b) =>
        {
            var a = s.UserOf(c);
            if (a == null) return Expired();
            var q = s.Qr(Str(b, "session_id"));
            if (q == null) return Fail(404, "会话不存在");
            if (q.Status != "pending") return Fail(410, "二维码已失效");
            var token = s.IssueToken(a);
            lock (s.Gate)
            {
                q.Account = a;
                q.Token = token;
                q.Status = "confirmed";
            }
            return Ok();
        });
    }

    private static IResult SendCode(ApiState s, string account)
    {
        if (account == "") return Fail(400, "请输入手机号或邮箱");
        s.SendCode(account);
        return Ok();
    }

    private static IResult LoginPassword(ApiState s, string account, string password)
    {
        var a = s.Find(account);
        return a != null && a.Password == password ? SignedIn(s, a) : Fail(400, "账号或密码错误");
    }

    private static IResult LoginCode(ApiState s, string account, string code)
    {
        var a = s.Find(account);
        if (a == null) return Fail(404, "账号不存在，请先注册");
        return s.TakeCode(account, code) ? SignedIn(s, a) : Fail(400, "验证码错误或已过期");
    }

    private static IResult SignedIn(ApiState s, Account a) => Ok(new { token = s.IssueToken(a), user = User(a) });

    private static object User(Account a) => new { phone = a.Display, email = a.Email, nickname = "" };
}
