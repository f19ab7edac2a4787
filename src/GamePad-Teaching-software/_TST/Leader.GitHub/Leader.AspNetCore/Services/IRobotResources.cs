/*
 * Contract for a service that exposes the set of available languages, using the same Languages
 * type as IViewLang.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System.Net.Http;

namespace Leader.Services;

public interface IRobotResources
{
    ViewLangExtensions.Languages Languages { get; }
}
