// Stands in for the game engine's web requests: WWW and WWWForm over real HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public sealed class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();
        private readonly List<KeyValuePair<string, byte[]>> _files = new List<KeyValuePair<string, byte[]>>();

        public void AddField(string fieldName, string value)
        {
            _fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
        }

        public void AddBinaryData(string fieldName, byte[] contents)
        {
            _files.Add(new KeyValuePair<string, byte[]>(fieldName, contents ?? new byte[0]));
        }

        // Plain fields go urlencoded; once binary data is added the form goes as multipart/form-data.
        internal byte[] Encode(out string contentType)
        {
            if (_files.Count == 0)
            {
                contentType = "application/x-www-form-urlencoded";
                List<string> _pairs = _fields.ConvertAll(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value));
                return Encoding.UTF8.GetBytes(string.Join("&", _pairs));
            }

            string _boundary = "----form" + Guid.NewGuid().ToString("N");
            contentType = "multipart/form-data; boundary=" + _boundary;
            MemoryStream _body = new MemoryStream();
            foreach (KeyValuePair<string, string> _field in _fields)
                Write(_body, "--" + _boundary + "\r\nContent-Disposition: form-data; name=\"" + _field.Key + "\"\r\n\r\n" + _field.Value + "\r\n");
            foreach (KeyValuePair<string, byte[]> _file in _files)
            {
                Write(_body, "--" + _boundary + "\r\nContent-Disposition: form-data; name=\"" + _file.Key
                    + "\"; filename=\"file.dat\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                _body.Write(_file.Value, 0, _file.Value.Length);
                Write(_body, "\r\n");
            }
            Write(_body, "--" + _boundary + "--\r\n");
            return _body.ToArray();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] _bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(_bytes, 0, _bytes.Length);
        }
    }

    public sealed class WWW
    {
        private readonly string _url;
        private volatile bool _isDone;
        private byte[] _bytes = new byte[0];
        private string _error;
        private Texture2D _texture;

        public WWW(string url) : this(url, null)
        {
        }

        // The request runs on its own thread; a coroutine yields the WWW until isDone.
        public WWW(string url, WWWForm form)
        {
            _url = url;
            string _contentType = null;
            byte[] _body = form == null ? null : form.Encode(out _contentType);
            Thread _thread = new Thread(() => Fetch(_body, _contentType));
            _thread.IsBackground = true;
            _thread.Start();
        }

        public bool isDone
        {
            get { return _isDone; }
        }

        // null on success; the HTTP status ("404 Not Found") or the connection failure otherwise.
        public string error
        {
            get { return _error; }
        }

        public byte[] bytes
        {
            get { return _bytes; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(_bytes); }
        }

        public Texture2D texture
        {
            get
            {
                if (_texture == null)
                {
                    string _path = _url.Split('?', '#')[0];
                    _texture = new Texture2D(0, 0) { name = _path.Substring(_path.LastIndexOf('/') + 1), Data = _bytes };
                }
                return _texture;
            }
        }

        // %XX are UTF-8 bytes and '+' is a space, as form encoding writes them.
        public static string UnEscapeURL(string s)
        {
            List<byte> _bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '%' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                {
                    _bytes.Add((byte)Convert.ToInt32(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    _bytes.AddRange(Encoding.UTF8.GetBytes(s[i] == '+' ? " " : s[i].ToString()));
                }
            }
            return Encoding.UTF8.GetString(_bytes.ToArray());
        }

        private void Fetch(byte[] body, string contentType)
        {
            try
            {
                WebRequest _request = WebRequest.Create(_url);
                if (body != null)
                {
                    _request.Method = "POST";
                    _request.ContentType = contentType;
                    _request.ContentLength = body.Length;
                    if (_request is HttpWebRequest)
                        ((HttpWebRequest)_request).ServicePoint.Expect100Continue = false;
                    using (Stream _out = _request.GetRequestStream())
                        _out.Write(body, 0, body.Length);
                }
                using (WebResponse _response = _request.GetResponse())
                using (Stream _in = _response.GetResponseStream())
                using (MemoryStream _copy = new MemoryStream())
                {
                    _in.CopyTo(_copy);
                    _bytes = _copy.ToArray();
                }
            }
            catch (WebException _failure) when (_failure.Response is HttpWebResponse)
            {
                HttpWebResponse _response = (HttpWebResponse)_failure.Response;
                string _reason = string.IsNullOrEmpty(_response.StatusDescription) ? _response.StatusCode.ToString() : _response.StatusDescription;
                _error = (int)_response.StatusCode + " " + _reason;
            }
            catch (Exception _failure)
            {
                _error = _failure.Message;
            }
            finally
            {
                _isDone = true;
            }
        }
    }
}
