// Stand-in for the LightNode server package, which is not served here: the contract base class,
// the verb attributes and the status exception the contracts use, and a dispatcher that routes
// {prefix}/{Contract}/{Method} to a contract's operation, binds its parameters from the query
// string and a form body, awaits it and writes the answer as JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LightNode.Server
{
    public abstract class LightNodeContract
    {
        public IDictionary<string, object> Environment { get; set; }
    }

    public class ReturnStatusCodeException : Exception
    {
        public ReturnStatusCodeException(HttpStatusCode statusCode) : base(statusCode.ToString())
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    [AttributeUsage(AttributeTargets.Method)] public class GetAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class PostAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class PutAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class PatchAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class DeleteAttribute : Attribute { }

    public class LightNodeDispatcher
    {
        private static readonly Dictionary<Type, string> Verbs = new Dictionary<Type, string>
        {
            { typeof(GetAttribute), "GET" }, { typeof(PostAttribute), "POST" }, { typeof(PutAttribute), "PUT" },
            { typeof(PatchAttribute), "PATCH" }, { typeof(DeleteAttribute), "DELETE" }
        };

        private readonly string _prefix;
        private readonly Dictionary<string, Tuple<Type, MethodInfo, string[]>> _operations =
            new Dictionary<string, Tuple<Type, MethodInfo, string[]>>(StringComparer.OrdinalIgnoreCase);

        public LightNodeDispatcher(string prefix, params Assembly[] assemblies)
        {
            _prefix = "/" + prefix.Trim('/');
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(LightNodeContract).IsAssignableFrom(t)))
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    var verbs = method.GetCustomAttributes(true).Select(a => Verbs.TryGetValue(a.GetType(), out var v) ? v : null).Where(v => v != null).ToArray();
                    if (verbs.Length > 0) _operations[type.Name + "/" + method.Name] = Tuple.Create(type, method, verbs);
                }
        }

        /// <summary>
        /// False when the path is not under the prefix; otherwise answers the request.
        /// </summary>
        public async Task<bool> Invoke(IDictionary<string, object> environment)
        {
            var path = (string)environment["owin.RequestPath"];
            if (!path.StartsWith(_prefix + "/", StringComparison.OrdinalIgnoreCase)) return false;
            var key = path.Substring(_prefix.Length + 1).TrimEnd('/');
            if (key.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) key = key.Substring(0, key.Length - 5);

            Tuple<Type, MethodInfo, string[]> operation;
            if (!_operations.TryGetValue(key, out operation)) return Status(environment, 404);
            var verb = ((string)environment["owin.RequestMethod"]).ToUpperInvariant();
            if (!operation.Item3.Contains(verb)) return Status(environment, 405);

            var values = ReadValues(environment, verb);
            var parameters = operation.Item2.GetParameters();
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                object value;
                if (!TryBind(parameters[i], values, out value)) return Status(environment, 400);
                arguments[i] = value;
            }

            var contract = (LightNodeContract)Activator.CreateInstance(operation.Item1);
            contract.Environment = environment;
            var body = (Stream)environment["owin.ResponseBody"];
            try
            {
                var task = (Task)operation.Item2.Invoke(contract, arguments);
                await task;
                var resultProperty = task.GetType().GetProperty("Result");
                if (operation.Item2.ReturnType.IsGenericType && resultProperty != null)
                {
                    var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resultProperty.GetValue(task)));
                    ((IDictionary<string, string[]>)environment["owin.ResponseHeaders"])["Content-Type"] = new[] { "application/json; charset=utf-8" };
                    environment["owin.ResponseStatusCode"] = 200;
                    body.Write(json, 0, json.Length);
                }
                else if (body.Length > 0)
                    environment["owin.ResponseStatusCode"] = 200;
                else
                    environment["owin.ResponseStatusCode"] = environment.TryGetValue("Status", out var status) ? System.Convert.ToInt32(status) : 204;
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException) ex = ex.InnerException;
                var code = ex is ReturnStatusCodeException ? (int)((ReturnStatusCodeException)ex).StatusCode : 500;
                body.SetLength(0);
                return Status(environment, code);
            }
            return true;
        }

        private static bool Status(IDictionary<string, object> environment, int code)
        {
            environment["owin.ResponseStatusCode"] = code;
            return true;
        }

        private static Dictionary<string, List<string>> ReadValues(IDictionary<string, object> environment, string verb)
        {
            var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            Parse((string)environment["owin.RequestQueryString"], values);
            var headers = (IDictionary<string, string[]>)environment["owin.RequestHeaders"];
            var type = headers["Content-Type"];
            if (verb != "GET" && type != null && type.Length > 0 && type[0].StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                using (var reader = new StreamReader((Stream)environment["owin.RequestBody"], Encoding.UTF8))
                    Parse(reader.ReadToEnd(), values);
            return values;
        }

        private static void Parse(string text, Dictionary<string, List<string>> values)
        {
            foreach (var pair in (text ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = pair.IndexOf('=');
                var name = Uri.UnescapeDataString((index < 0 ? pair : pair.Substring(0, index)).Replace('+', ' '));
                var value = index < 0 ? "" : Uri.UnescapeDataString(pair.Substring(index + 1).Replace('+', ' '));
                if (name.EndsWith("[]")) name = name.Substring(0, name.Length - 2);
                if (!values.ContainsKey(name)) values[name] = new List<string>();
                values[name].Add(value);
            }
        }

        private static bool TryBind(ParameterInfo parameter, Dictionary<string, List<string>> values, out object value)
        {
            var type = parameter.ParameterType;
            List<string> texts;
            values.TryGetValue(parameter.Name, out texts);
            if (type.IsArray)
            {
                var element = type.GetElementType();
                var items = (texts ?? new List<string>()).Select(t => Convert(t, element)).Where(v => v != null).ToArray();
                var array = Array.CreateInstance(element, items.Length);
                Array.Copy(items, array, items.Length);
                value = array;
                return true;
            }
            value = texts == null ? null : Convert(texts[0], Nullable.GetUnderlyingType(type) ?? type);
            if (value != null) return true;
            if (parameter.HasDefaultValue) { value = parameter.DefaultValue; return true; }
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum)
            {
                try { return Enum.Parse(type, text, true); } catch (ArgumentException) { return null; } catch (OverflowException) { return null; }
            }
            try { return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (OverflowException) { return null; }
        }
    }
}
