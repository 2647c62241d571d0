/*
 * Runs a web app whose one POST route maps /{service}/{method} onto a method of a DBService
 * subclass, found by reflection. Build sets ServiceBase's shared statics before the route serves,
 * because the handler reads them. Each request goes through lookup, JSON reading, a token check or
 * guest session, the call itself and JSON output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CounsellorBL.BLStructure;
using CounsellorBL.Common;
using log4net;
using log4net.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using OT.COM.SignalerMessage;

namespace CounsellorBL
{
	/// <summary>
	/// The web program: POST /{service}/{method} with a CRequestMessage as JSON runs that method of
	/// that DBService and answers its CResponseMessage as JSON.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			Build(args).Run();
		}

		public static WebApplication Build(string[] args)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));

			WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
			builder.Services.AddMemoryCache();
			builder.Services.AddHttpContextAccessor();
			WebApplication app = builder.Build();

			ServiceBase.ControllData = new ControllDataPack() { ServiceProvider = app.Services };
			ServiceBase.RootPath = AppDomain.CurrentDomain.BaseDirectory;
			Directory.CreateDirectory(Path.Combine(ServiceBase.RootPath, "temp", "uploads"));
			new TestService().Fix();

			app.MapPost("/{service}/{method}", (Func<HttpContext, string, string, Task<IResult>>)handle);
			return app;
		}

		private static async Task<IResult> handle(HttpContext i_hc, string service, string method)
		{
			// The parameterless constructor is required because the instance is later made with
			// Activator.CreateInstance.
			Type t = typeof(DBService).Assembly.GetTypes().FirstOrDefault(f => f.IsPublic && !f.IsAbstract && f.Name == service && f.IsSubclassOf(typeof(DBService)) && f.GetConstructor(Type.EmptyTypes) != null);
			// Only a method taking exactly one CRequestMessage and returning CResponseMessage
			// qualifies; among overloads of that name, the first found is used.
			MethodInfo mi = t?.GetMethods().FirstOrDefault(f => f.Name == method && f.ReturnType == typeof(CResponseMessage) && f.GetParameters().Length == 1 && f.GetParameters()[0].ParameterType == typeof(CRequestMessage));
			// An unknown service or method gives 404 before the body is read.
			if (mi == null)
			{
				return Results.NotFound();
			}

			string sBody = await new StreamReader(i_hc.Request.Body).ReadToEndAsync().ConfigureAwait(false);
			// An empty body or a JSON null gives an empty request, so crm is not null below.
			CRequestMessage crm = JsonConvert.DeserializeObject<CRequestMessage>(sBody) ?? new CRequestMessage();
			crm.clientip = ServiceBase.ControllData.GetIP;
			var svc = (DBService)Activator.CreateInstance(t);
			svc.OriRequest = crm;

			CResponseMessage crmResult = null;
			// The method's attribute wins over the class's; with neither, the token is checked.
			AuthAttribute auth = mi.GetCustomAttribute<AuthAttribute>() ?? t.GetCustomAttribute<AuthAttribute>();
			if (auth == null || auth.TokenCheck)
			{
				crmResult = svc.CheckTokenWithCRequestMessage(crm, out _);
				// On a valid token the session user is passed on in customparam and the result is
				// cleared, so the method runs; on failure the check's own response is returned and
				// the method is not called.
				if (crmResult.result == EResponseResult.ER_OK)
				{
					crm.customparam ??= new Dictionary<string, object>();
					crm.customparam["sessionuser"] = crmResult.param["sessionuser"];
					crmResult = null;
				}
			}
			else
			{
				svc.SetupGuestSession(crm);
			}

			// A static method is invoked with no target instance.
			crmResult ??= (CResponseMessage)mi.Invoke(mi.IsStatic ? null : svc, new object[] { crm });
			return Results.Text(JsonConvert.SerializeObject(crmResult), "application/json");
		}
	}
}
