namespace RelayHub;

/// <summary>
/// Сборка самохостинга: платы ходят на этот сервер, и облачная регистрация их не тронет.
/// </summary>
public static class Edition
{
    /// <summary>Своя площадка: незнакомая плата записывается в реестр при первом входе.</summary>
    public static bool SelfHosted => Built || System.Environment.GetEnvironmentVariable("SELFHOSTED") == "1";

    /// <summary>Готовит окружение до старта хоста: файл настроек, каталог данных, порты и сертификат.</summary>
    public static void Prepare(string[] args)
    {
        // Сперва настройки: --config или переменная TELBETEC_CONFIG, дальше уже переменные.
        var file = ConfigPath(args);
        if (file != null)
        {
            if (!System.IO.File.Exists(file)) throw new System.IO.FileNotFoundException($"Нет файла настроек {file}");
            foreach (var (key, value) in ReadConfig(System.IO.File.ReadAllLines(file)))
                // Уже заданное в окружении важнее файла, чтобы пробный запуск мог поправить на ходу.
                if (Get(key) == null) System.Environment.SetEnvironmentVariable(key, value);
        }
        var data = Get("DATA_DIR");
        if (data != null)
        {
            Default("DB_PATH", System.IO.Path.Combine(data, "relay.db"));
            Default("OTA_DIR", System.IO.Path.Combine(data, "ota"));
        }
        // Явное PORT важнее ASPNETCORE_HTTP_PORTS.
        var port = Get("PORT");
        if (port != null) System.Environment.SetEnvironmentVariable("ASPNETCORE_HTTP_PORTS", port);
        // TLS включается, только если заданы и порт, и файл сертификата.
        var https = Get("HTTPS_PORT");
        if (https != null)
        {
            var cert = Get("CERT_PATH");
            if (cert != null)
            {
                Default("ASPNETCORE_HTTPS_PORTS", https);
                Default("ASPNETCORE_Kestrel__Certificates__Default__Path", cert);
                var pass = Get("CERT_PASSWORD");
                if (pass != null) Default("ASPNETCORE_Kestrel__Certificates__Default__Password", pass);
            }
        }
    }

    // Путь из --config, иначе из TELBETEC_CONFIG.
    private static string? ConfigPath(string[] args)
    {
        var i = System.Array.IndexOf(args, "--config");
        if (i >= 0 && i + 1 < args.Length) return args[i + 1];
        return Get("TELBETEC_CONFIG");
    }

    /// <summary>
    /// KEY=значение построчно. Это не YAML и не TOML: ключей будет несколько, а разбором вложенных
    /// структур мы себя обременять не хотим. Пустые и с # пропускаются, кавычки вокруг значения
    /// снимаются.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<(string Key, string Value)> ReadConfig(System.Collections.Generic.IEnumerable<string> lines)
    {
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (value.Length >= 2 && (value[0] == '"' && value[^1] == '"' || value[0] == '\'' && value[^1] == '\'')) value = value[1..^1];
            yield return (key, value);
        }
    }

    /// <summary>Непустое окружение. Пустое значение DATA_DIR= означает "не задано".</summary>
    private static string? Get(string name)
    {
        var value = System.Environment.GetEnvironmentVariable(name);
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>Только если переменная не задана: где файлы указаны явно, там они и лежат.</summary>
    private static void Default(string name, string value)
    {
        if (Get(name) == null) System.Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Сборка с -p:SelfHosted=true: своя площадка и без переменной SELFHOSTED.</summary>
    public static readonly bool Built = System.Reflection.CustomAttributeExtensions
        .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>(typeof(Edition).Assembly)
        .Any(a => a.Key == "SelfHosted" && a.Value == "true");
}
