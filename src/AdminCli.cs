/*
 * Runs the command-line tool that sets or creates an administrator password in the local SQLite
 * database. It reads the login from --login, and the password from --password-file, from
 * redirected standard input, or from two hidden prompts that must match. It then migrates the
 * database and calls Users.SetAdminPassword. It exits with 0 on success and 2 on any input error.
 */
using Microsoft.EntityFrameworkCore;

namespace RelayHub;

// Командная строка: задать или сменить пароль администратора.
public static class AdminCli
{
    public static int Run(string[] args)
    {
        // Returns the argument after the named flag, or def if the flag is absent or is the last
        // argument. For example, ["--login","ops"] gives "ops", and ["--login"] gives def.
        string Arg(string name, string def)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
        }

        var login = Accounts.NormalizeLoginName(Arg("--login", Users.FirstAdmin));
        if (login == null)
        {
            Console.Error.WriteLine("Логин - латинские буквы, цифры и . _ - @, до 64 символов");
            return 2;
        }

        string password;
        var file = Arg("--password-file", "");
        if (file.Length > 0)
        {
            if (!File.Exists(file)) { Console.Error.WriteLine("Нет файла " + file); return 2; }
            // Only trailing line breaks are removed, so a file ending in a newline still yields
            // the bare password.
            password = File.ReadAllText(file).TrimEnd('\r', '\n');
        }
        else if (Console.IsInputRedirected)
        {
            password = Console.In.ReadLine()!; // пароль из перенаправленного ввода
        }
        else
        {
            password = ReadHidden("Новый пароль для «" + login + "»: ");
            if (ReadHidden("Ещё раз: ") != password)
            {
                Console.Error.WriteLine("Пароли не совпали");
                return 2;
            }
        }
        var bad = Accounts.PasswordError(password);
        if (bad != null) { Console.Error.WriteLine(bad); return 2; }

        // Creates the database folder if it is missing, then applies migrations, so the tool works
        // on a fresh install.
        var path = AppDb.DefaultPath();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var opts = new DbContextOptionsBuilder<AppDb>().UseSqlite("Data Source=" + path).Options;
        using var db = new AppDb(opts);
        db.Database.Migrate();
        db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");

        bool created = Users.SetAdminPassword(db, login, password);
        Console.WriteLine(created
            ? "Администратор «" + login + "» создан"
            : "Пароль администратора «" + login + "» изменён");
        return 0;
    }

    static string ReadHidden(string prompt)
    {
        Console.Write(prompt);
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            // Passing true to ReadKey keeps the typed characters off the screen.
            var k = Console.ReadKey(true);
            if (k.Key == ConsoleKey.Enter) break;
            if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            // Skips other control keys so they never become part of the password.
            if (char.IsControl(k.KeyChar)) continue;
            sb.Append(k.KeyChar);
        }
        Console.WriteLine();
        return sb.ToString();
    }
}
