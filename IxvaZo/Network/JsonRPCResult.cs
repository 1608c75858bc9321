/*
 * Holds a JSON-RPC reply's raw response and its result and error objects; TryGet converts Result,
 * returning false on failure or null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IxvaZo.Network
{
	public sealed class JsonRPCResult
	{
		public WebResponse RawResponse;

		public JObject Result;
		public JObject Error;

		public bool TryGet<T>(out T p_JObject)
			where T : class, new()
		{
			p_JObject = default(T);

			try
			{
				p_JObject = Result.ToObject<T>();
			}
			catch (Exception e)
			{
				return false;
			}

			return p_JObject != null;
		}
	}
}
