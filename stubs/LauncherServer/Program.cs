// Stand-in for the launcher's web server: answers the form posts to launcher.php and serves the
// files (images, builds, patches) from DATA_FOLDER. Every answer is read from the plain text files
// there on each request, so a test can edit them while the server runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Program
{
    static string _root;
    static readonly object _reportLock = new object();
    // Latin-1 maps bytes to chars one to one, so raw bytes survive the trip through a string.
    static readonly Encoding _latin1 = Encoding.GetEncoding(28591);

    static int Main(string[] args)
    {
        int _port;
        if (args.Length != 2 || !int.TryParse(args[0], out _port) || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("Usage: LauncherServer PORT DATA_FOLDER");
            return 2;
        }
        _root = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        string _prefix = "http://127.0.0.1:" + _port + "/";
        HttpListener _listener = new HttpListener();
        _listener.Prefixes.Add(_prefix);
        _listener.Start();
        Log("Listening on " + _prefix);

        while (true)
        {
            HttpListenerContext _context = _listener.GetContext();
            // A thread per request: a paused download keeps its connection open for a long time.
            new Thread(() => Handle(_context)) { IsBackground = true }.Start();
        }
    }

    static void Log(string line)
    {
        lock (Console.Out)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }

    static void Handle(HttpListenerContext context)
    {
        HttpListenerRequest _request = context.Request;
        HttpListenerResponse _response = context.Response;
        string _path = Uri.UnescapeDataString(_request.Url.AbsolutePath);
        string _what;
        try
        {
            if (_request.HttpMethod == "POST" && _path == "/launcher.php")
                _what = Post(_request, _response);
            else if (_request.HttpMethod == "GET")
                _what = Get(_path, _request, _response);
            else
                _what = Send(_response, 405, "method not allowed");
        }
        catch (Exception _error)
        {
            // Mostly a client that hung up mid-download: nothing more can be sent to it.
            _what = "error: " + _error.Message;
        }
        Log(_request.HttpMethod + " " + _path + " " + _what);
        try
        {
            _response.Close();
        }
        catch (Exception)
        {
        }
    }

    static string Send(HttpListenerResponse response, int status, string text)
    {
        byte[] _bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = "text/plain; charset=utf-8";
        response.ContentLength64 = _bytes.Length;
        response.OutputStream.Write(_bytes, 0, _bytes.Length);
        return status.ToString();
    }

    static string Post(HttpListenerRequest request, HttpListenerResponse response)
    {
        Dictionary<string, byte[]> _form = ReadForm(request);
        string _action = Field(_form, "action");
        string _answer;
        switch (_action)
        {
            case "login":
                _answer = Login(Field(_form, "username"), Field(_form, "password"));
                break;
            case "get_ads":
                _answer = string.Join("/", Records("ads.txt", 2, 2).Select(r => Esc(r[0]) + "|" + r[1]));
                break;
            case "client_news":
            case "editor_news":
                _answer = string.Join("/", Records(_action + ".txt", 4, 6)
                    .Select(r => r[0] + "|" + string.Join("|", r.Skip(1).Select(Esc))));
                break;
            case "version_info":
                _answer = VersionInfo(_form);
                break;
            case "send_report":
                _answer = SaveReport(_form);
                break;
            default:
                Send(response, 400, "unknown action");
                return "unknown action '" + _action + "' 400";
        }
        Send(response, 200, _answer);
        return _action;
    }

    static byte[] Value(Dictionary<string, byte[]> form, string name)
    {
        byte[] _value;
        return form.TryGetValue(name, out _value) ? _value : new byte[0];
    }

    static string Field(Dictionary<string, byte[]> form, string name)
    {
        return Encoding.UTF8.GetString(Value(form, name));
    }

    static string Esc(string text)
    {
        return Uri.EscapeDataString(text);
    }

    // One record a line, fields split by '|'; the last field takes any further '|'.
    static List<string[]> Records(string name, int minFields, int maxFields)
    {
        string _file = Path.Combine(_root, name);
        List<string[]> _records = new List<string[]>();
        if (!File.Exists(_file))
            return _records;
        foreach (string _line in File.ReadAllLines(_file, Encoding.UTF8))
        {
            string _text = _line.Trim();
            if (_text.Length == 0 || _text.StartsWith("#"))
                continue;
            string[] _fields = _text.Split(new[] { '|' }, maxFields).Select(f => f.Trim()).ToArray();
            if (_fields.Length >= minFields)
                _records.Add(_fields);
        }
        return _records;
    }

    static string Login(string username, string password)
    {
        foreach (string[] _user in Records("users.txt", 7, 7))
        {
            if (!string.Equals(_user[1], username, StringComparison.OrdinalIgnoreCase))
                continue;
            // Banned shows only to someone who knows the password.
            if (_user[2] != password)
                break;
            if (_user[6] == "1")
                return "fail/b";
            return _user[0] + "/" + Esc(_user[1]) + "/" + _user[3] + "/" + _user[4] + "/" + _user[5];
        }
        return "fail/up";
    }

    static string VersionInfo(Dictionary<string, byte[]> form)
    {
        string _type = Field(form, "type");
        bool _test = Field(form, "test_build") == "1";
        string _platform = Field(form, "platform");
        // Dates are digit strings such as 20260301: ordering by length, then text, is numeric order.
        string[] _newest = Records("builds.txt", 7, 7)
            .Where(b => b[0] == _type && (b[1] == "1") == _test && b[2] == _platform)
            .OrderBy(b => b[3].Length).ThenBy(b => b[3], StringComparer.Ordinal).LastOrDefault();
        if (_newest == null)
            return string.Empty;

        string _from = Field(form, "version_date");
        string _patch = Records("patches.txt", 6, 6)
            .Where(p => p[0] == _type && (p[1] == "1") == _test && p[2] == _platform && p[3] == _from && p[4] == _newest[3])
            .Select(p => p[5]).FirstOrDefault() ?? string.Empty;
        return _newest[3] + "/" + Esc(_newest[6].Replace("\\n", "\n")) + "/" + _newest[4] + "/"
            + Esc(_newest[5]) + "/" + Esc(_patch);
    }

    static string SaveReport(Dictionary<string, byte[]> form)
    {
        string _reports = Path.Combine(_root, "reports");
        string _folder;
        // The lock keeps two reports sent at once from taking the same number.
        lock (_reportLock)
        {
            Directory.CreateDirectory(_reports);
            int _last = Directory.GetDirectories(_reports)
                .Select(d => { int n; return int.TryParse(Path.GetFileName(d), out n) ? n : 0; })
                .DefaultIfEmpty(0).Max();
            _folder = Path.Combine(_reports, (_last + 1).ToString());
            Directory.CreateDirectory(_folder);
        }
        foreach (string _name in new[] { "username", "title", "body", "type" })
            File.WriteAllBytes(Path.Combine(_folder, _name + ".txt"), Value(form, _name));
        File.WriteAllBytes(Path.Combine(_folder, "report_package.zip"), Value(form, "report_package"));
        return "ok";
    }

    // Field values are kept as bytes, as a multipart part may be a binary file.
    static Dictionary<string, byte[]> ReadForm(HttpListenerRequest request)
    {
        byte[] _body;
        using (MemoryStream _buffer = new MemoryStream())
        {
            request.InputStream.CopyTo(_buffer);
            _body = _buffer.ToArray();
        }
        Dictionary<string, byte[]> _form = new Dictionary<string, byte[]>();
        string _type = request.ContentType ?? string.Empty;
        int _at = _type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (_type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && _at >= 0)
        {
            string _boundary = _type.Substring(_at + 9).Split(';')[0].Trim().Trim('"');
            ReadMultipart(_body, _latin1.GetBytes("--" + _boundary), _form);
            return _form;
        }
        foreach (string _pair in _latin1.GetString(_body).Split('&'))
        {
            if (_pair.Length == 0)
                continue;
            int _eq = _pair.IndexOf('=');
            byte[] _raw = _latin1.GetBytes(_eq < 0 ? string.Empty : _pair.Substring(_eq + 1));
            _form[WebUtility.UrlDecode(_eq < 0 ? _pair : _pair.Substring(0, _eq))] =
                WebUtility.UrlDecodeToBytes(_raw, 0, _raw.Length) ?? new byte[0];
        }
        return _form;
    }

    // RFC 7578: each part follows a "--boundary" line and holds headers, a blank line, then its
    // bytes up to the CRLF before the next "--boundary"; "--boundary--" ends the form.
    static void ReadMultipart(byte[] body, byte[] delimiter, Dictionary<string, byte[]> form)
    {
        byte[] _next = _latin1.GetBytes("\r\n").Concat(delimiter).ToArray();
        byte[] _blankLine = _latin1.GetBytes("\r\n\r\n");
        int _start = IndexOf(body, delimiter, 0);
        while (_start >= 0)
        {
            int _headersAt = _start + delimiter.Length;
            if (_headersAt + 1 < body.Length && body[_headersAt] == '-' && body[_headersAt + 1] == '-')
                break;
            int _headersEnd = IndexOf(body, _blankLine, _headersAt);
            int _end = _headersEnd < 0 ? -1 : IndexOf(body, _next, _headersEnd + 4);
            if (_end < 0)
                break;
            // The name parameter of Content-Disposition (not filename).
            Match _name = Regex.Match(Encoding.UTF8.GetString(body, _headersAt, _headersEnd - _headersAt),
                "(?<![A-Za-z])name=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (_name.Success)
            {
                byte[] _value = new byte[_end - _headersEnd - 4];
                Array.Copy(body, _headersEnd + 4, _value, 0, _value.Length);
                form[_name.Groups[1].Value] = _value;
            }
            _start = _end + 2;
        }
    }

    static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (int i = from; i <= data.Length - pattern.Length; i++)
        {
            int j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j])
                j++;
            if (j == pattern.Length)
                return i;
        }
        return -1;
    }

    static string Get(string path, HttpListenerRequest request, HttpListenerResponse response)
    {
        string _file = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/')));
        // Nothing outside DATA_FOLDER is served, whatever the path says.
        if (!_file.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(_file))
            return Send(response, 404, "not found");

        long _length = new FileInfo(_file).Length;
        long _from = 0;
        long _to = _length - 1;
        int _status = 200;
        // "bytes=N-" (how a download resumes) or "bytes=N-M"; anything else gets the whole file.
        string[] _range = (request.Headers["Range"] ?? string.Empty).Replace("bytes=", string.Empty).Split('-');
        long _last;
        if (_range.Length == 2 && long.TryParse(_range[0], out _from))
        {
            if (_from >= _length)
            {
                response.AddHeader("Content-Range", "bytes */" + _length);
                return Send(response, 416, "range not satisfiable");
            }
            if (long.TryParse(_range[1], out _last) && _last >= _from && _last < _to)
                _to = _last;
            _status = 206;
            response.AddHeader("Content-Range", "bytes " + _from + "-" + _to + "/" + _length);
        }

        response.StatusCode = _status;
        string _extension = Path.GetExtension(_file).ToLowerInvariant();
        response.ContentType = _extension == ".png" ? "image/png" : _extension == ".zip" ? "application/zip"
            : _extension == ".txt" ? "text/plain; charset=utf-8" : "application/octet-stream";
        response.AddHeader("Accept-Ranges", "bytes");
        response.ContentLength64 = _to - _from + 1;
        using (FileStream _stream = File.OpenRead(_file))
        {
            _stream.Seek(_from, SeekOrigin.Begin);
            byte[] _chunk = new byte[65536];
            long _left = _to - _from + 1;
            int _read;
            while (_left > 0 && (_read = _stream.Read(_chunk, 0, (int)Math.Min(_chunk.Length, _left))) > 0)
            {
                response.OutputStream.Write(_chunk, 0, _read);
                _left -= _read;
            }
        }
        return _status + (_status == 206 ? " " + _from + "-" + _to : string.Empty);
    }
}
