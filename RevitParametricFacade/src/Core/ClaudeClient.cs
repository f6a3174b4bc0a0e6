using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace RevitParametricFacade.Core
{
	// Talks to the Claude Messages API: one request with a system prompt, the messages and a
	// tools array, and the parsed reply back.
	public static class ClaudeClient
	{
		const string Endpoint = "https://api.anthropic.com/v1/messages";

		public static Dictionary<string, object> Send(string system, List<object> messages, List<object> tools)
		{
			// Uses 4096 output tokens and no tool_choice.
			return Send(system, messages, tools, null, 4096);
		}

		public static Dictionary<string, object> Send(string system, List<object> messages, List<object> tools, Dictionary<string, object> toolChoice, int maxTokens)
		{
			// Checked before any network setup or request is made.
			if (string.IsNullOrEmpty(AiSettings.ApiKey)) throw new InvalidOperationException("Add your Claude API key first.");
			NetTls.Setup();
			var body = MiniJson.Obj("model", AiSettings.Model, "max_tokens", maxTokens, "system", system, "messages", messages, "tools", tools);
			// tool_choice is only sent when the caller asks for one.
			if (toolChoice != null) body["tool_choice"] = toolChoice;
			// A request body with a non-ASCII character in it (a building name) has to be the
			// bytes the headers promise, so it is encoded as UTF-8 explicitly.
			byte[] data = Encoding.UTF8.GetBytes(MiniJson.Write(body));
			var req = (HttpWebRequest)WebRequest.Create(Endpoint);
			req.Method = "POST";
			req.ContentType = "application/json";
			req.Headers["x-api-key"] = AiSettings.ApiKey;
			req.Headers["anthropic-version"] = "2023-06-01";
			// Three minutes, set on BOTH properties: WebRequest.Timeout does not govern the read/write stream, so a reply that
			// trickles or a body upload that stalls could otherwise hang much longer.
			req.Timeout = 180000;
			req.ReadWriteTimeout = 180000;
			// This write sits outside the try below, so a failure while sending the body leaves
			// unwrapped.
			using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
			try
			{
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				{
					// Null when the reply is not a JSON object.
					var d = MiniJson.Parse(sr.ReadToEnd()) as Dictionary<string, object>;
					return d;
				}
			}
			catch (WebException ex)
			{
				string msg = ex.Message;
				try
				{
					// The API's error.message replaces the WebException text when it is present. A
					// body that cannot be read or parsed keeps the original message.
					if (ex.Response != null)
					using (var sr = new System.IO.StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
					{
						var d = MiniJson.Parse(sr.ReadToEnd()) as Dictionary<string, object>;
						var err = d != null && d.ContainsKey("error") ? d["error"] as Dictionary<string, object> : null;
						if (err != null) msg = MiniJson.Str(err, "message", msg);
					}
				}
				catch { }
				// Every failed HTTP exchange reaches callers as an InvalidOperationException with
				// this prefix.
				throw new InvalidOperationException("Claude API: " + msg);
			}
		}
	}
}
