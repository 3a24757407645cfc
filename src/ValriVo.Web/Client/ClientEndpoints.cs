/*
 * Maps a POST that starts a local client connection for a session on behalf of the caller's remote
 * account, and a GET that reports that session's connection status.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using ValriVo.Web.Remote;

namespace ValriVo.Web.Client;

public static class ClientEndpoints
{
    public static IEndpointRouteBuilder MapClientConnectionEndpoints(this IEndpointRouteBuilder app)
    {
        var group=app.MapGroup("/api/personal/sessions/{id:guid}/local");
        group.MapPost("",(Guid id,HttpContext context,RemoteAccountService remote)=>{
            // The service is looked up per request rather than injected, so if it isn't registered
            // both routes return 404 instead of failing.
            var service=context.RequestServices.GetService<ClientConnectionService>();
            if(service is null)return Results.NotFound();
            var account=remote.Find(RemoteEndpoints.ReadKey(context));
            // A key that matches no account gets a 401 with code login_required, and nothing is
            // started.
            if(account is null)return Results.Json(new{code="login_required",message="请先登录。"},statusCode:StatusCodes.Status401Unauthorized);
            return Results.Ok(service.Start(account,id));
        });
        group.MapGet("",(Guid id,HttpContext context)=>{
            var service=context.RequestServices.GetService<ClientConnectionService>();
            if(service is null)return Results.NotFound();
            var status=service.Find(id);
            return status is null?Results.NotFound():Results.Ok(status);
        });
        return app;
    }
}
