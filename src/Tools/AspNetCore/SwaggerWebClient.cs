/*
 * Registers Swagger generation for one "v1" document and adds any XML documentation files found
 * beside loaded assemblies. When a scheme name is given, it also declares one API key scheme and
 * applies it to every operation. AddSwagger is the entry point, and the two helpers only change
 * the SwaggerGenOptions it configures.
 */
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.IO;


namespace Microsoft.Extensions.DependencyInjection
{
    public static class SwaggerExtensions
    { 
        public static IServiceCollection AddSwagger(this IServiceCollection services, string title, string apiKey = null)
        {
            return services.AddSwaggerGenNewtonsoftSupport()
                           .AddSwaggerGen(c =>
                           {
                               c.SwaggerDoc("v1", new OpenApiInfo
                               {
                                   Title = title,
                                   Version = "v1"
                               });

                               SwaggerIncludeXmlComments(c);

                               if (!string.IsNullOrEmpty(apiKey))
                                   c.AddApiKey(apiKey);
                           });
        }
        /// <summary>
        /// Looks for an .xml file with the same base name as each loaded assembly's file. If the
        /// lookup for one assembly throws, that assembly is skipped and the rest are still tried.
        /// </summary>
        static void SwaggerIncludeXmlComments(this Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions swaggerGenOptions)
        {
            try
            {
                var asm = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var a in asm)
                {
                    try
                    {
                        var x = Path.ChangeExtension(a.Location, "xml");
                        if (File.Exists(x))
                            swaggerGenOptions.IncludeXmlComments(x);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// The scheme argument becomes the name of the security scheme, not a key value; clients
        /// send the key itself in the Authorization header.
        /// </summary>
        static Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions AddApiKey(this Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions c, string scheme)
        {
            c.AddSecurityDefinition(scheme, new OpenApiSecurityScheme
            {
                Type = Microsoft.OpenApi.SecuritySchemeType.ApiKey,
                Description = "API Key form Coffee Robot/Tea Robot",
                In = ParameterLocation.Header,
                Name = HeaderNames.Authorization
            });

            // The requirement points to the scheme by that name with an empty scope list, so the
            // generated document applies it to all operations.
            c.AddSecurityRequirement(doc => new OpenApiSecurityRequirement
            {
                [new OpenApiSecuritySchemeReference(scheme, doc)] = []
            });

            return c;
        }
    }
}
