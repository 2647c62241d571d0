/*
 * Holds a service provider and resolves the memory cache and HTTP context accessor from it on
 * every property read; with no provider set, both come back null.
 */
using System;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Http;

namespace CounsellorBL.BLStructure
{
    public class ControllDataPack
    {
        public IServiceProvider ServiceProvider { get; set; }

        public IMemoryCache MemoryCache
        {
            get
            {
                if (ServiceProvider != null)
                {
                    return ServiceProvider.GetService(typeof(IMemoryCache)) as IMemoryCache;
                }

                return null;
            }
        }
        public IHttpContextAccessor HttpContextAccessor
        {
            get
            {
                if (ServiceProvider != null)
                {
                    return ServiceProvider.GetService(typeof(IHttpContextAccessor)) as IHttpContextAccessor;
                }

                return null;
            }
        }

        public string GetIP
        {
            get
            {
                // Yields null when no accessor resolves; otherwise the address is read from the
                // current request's connection.
                return this.HttpContextAccessor?.HttpContext.Connection.RemoteIpAddress.ToString();
            }
        }
    }
}
