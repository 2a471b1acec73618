/*
 * Authorization filter that rejects any request not made over HTTPS with a 403 and the reason
 * "HTTPS Required". Setting actionContext.Response stops the action from running, while HTTPS
 * requests go on to the base check.
 */
using System;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;

namespace RenvaVik.WebApi.WebApiConfig
{
    public class RequireHttpsAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext.Request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {
                actionContext.Response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.Forbidden)
                {
                    ReasonPhrase = "HTTPS Required"
                };
            }
            else
            {
                base.OnAuthorization(actionContext);
            }
        }
    }
}
