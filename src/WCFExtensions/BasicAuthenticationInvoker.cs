using System;
using System.Configuration;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using BitFactory.Logging;
using RENRITIA.Library.Auth;

namespace RENRITIA.Library.WCFExtensions
{
    /// <summary>
    /// Allow Basic Auth on a non-HTTPS REST endpoint.
    /// </summary>
    public class BasicAuthenticationInvoker : Attribute, IOperationBehavior, IOperationInvoker
    {
        /// <summary>
        /// Log category.
        /// </summary>
        private const string LogCategory = "BasicAuthenticationInvoker";

        /// <summary>
        /// Keep track of the calling operation.
        /// </summary>
        private IOperationInvoker _invoker;



        #region -- IOperationBehavior -----------------------------------------

        public void ApplyDispatchBehavior(OperationDescription operationDescription,
                                          DispatchOperation dispatchOperation)
        {
            // Replace the invoker, so that we can authenticate the request.
            _invoker = dispatchOperation.Invoker;
            dispatchOperation.Invoker = this;
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
            // Nothing to implement for the client.
        }

        public void AddBindingParameters(OperationDescription operationDescription,
                                         BindingParameterCollection bindingParameters)
        {
            // Nothing to implement here. Just a place holder.
        }

        public void Validate(OperationDescription operationDescription)
        {
            // Nothing to validate here.  Just a place holder.
        }

        #endregion

        #region -- IOperationInvoker ------------------------------------------

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            // Authenticate the request and call the operation or indicate an unathorize response.
            if(Authenticate("ail"))
            {
                return _invoker.Invoke(instance, inputs, out outputs);
            }
            

            outputs = null;
            return null;
        }

        public object[] AllocateInputs()
        {
            return _invoker.AllocateInputs();
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        public bool IsSynchronous
        {
            get { return true; }
        }

        #endregion

        #region -- Properties -------------------------------------------------

        /// <summary>
        /// The authorization implementation we are using for this service.
        /// </summary>
        
        private RENRITIA.Library.Domain.Interfaces.IAuthorize AuthorizationImplementation { get; set; }


        /// <summary>
        /// Gets the authorizate implementation that has been configured at design time.
        /// </summary>
        /// <returns>The authorizate implementation.</returns>
        internal Domain.Interfaces.IAuthorize GetAuthorizationImplementation()
        {
            // First let's see if it's already been set.
            if(AuthorizationImplementation == null)
            {
                // Make sure it is in the app settings.
                string authTypeName = ConfigurationManager.AppSettings["HttpEndpointBasicAuthType"];

                // Make sure we know the type we are supposed to create.
                if(String.IsNullOrEmpty(authTypeName))
                {
                    Logger log = ConfigLogger.Instance;
                    log.LogCritical(LogCategory,
                                    $"HttpEndpointBasicAuthType class name is not configured in app.config, defaulting to AlwaysDeny");
                    AuthorizationImplementation = new AlwaysDeny();
                }
                else
                {
                    // Try the create the authorization implementation.
                    try
                    {
                        Logger log = ConfigLogger.Instance;
                        log.LogDebug(LogCategory, $"Creating authorization library: {authTypeName}");
                        AuthorizationImplementation =
                            (Domain.Interfaces.IAuthorize)Activator.CreateInstance(Type.GetType(authTypeName));
                    }
                    catch (Exception e)
                    {
                        Logger log = ConfigLogger.Instance;
                        // This is a fatal startup error, so let them know.
                        log.LogCritical(LogCategory, e);

                        // We couldn't create the user provider so lets go in dark mode.
                        AuthorizationImplementation = new AlwaysDeny();
                    }
                }
            }
            return AuthorizationImplementation;
        }

        #endregion -------------------------------------------------------------|

        #region -- My Methods -------------------------------------------------

        /// <summary>
        /// Authenticate the request.
        /// </summary>
        /// <param name="realm">The authentication realm.</param>
        /// <returns>True if the credentials are valid.</returns>
        private bool Authenticate(string realm)
        {
            // Extract the credentials and validate them.
            string[] credentials = GetCredentials(WebOperationContext.Current.IncomingRequest.Headers);
            if(credentials != null && credentials.Length == 2)
            {
                string userName = credentials[0];
                string userPassword = credentials[1];
                // Let's put the user name somewhere the impersonation service can find it.
                WebOperationContext.Current.IncomingRequest.Headers["User-Name"] = userName;
                // make sure the credentials are valid
                if(GetAuthorizationImplementation().ValidateUser(userName, userPassword))
                {
                    return true;
                }
            }
            // Indicate that credentials are required.
            WebOperationContext.Current.OutgoingResponse.Headers["WWW-Authenticate"] = String.Format("Basic realm=\"{0}\"", realm);
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
            return false;
        }

        /// <summary>
        /// Extract the credentials from the HTTP Basic Authentication Headers.
        /// </summary>
        /// <param name="headers">The HTTP headers.</param>
        /// <returns></returns>
        private string[] GetCredentials(WebHeaderCollection headers)
        {
            string authHeader = WebOperationContext.Current.IncomingRequest.Headers["Authorization"];

            if(authHeader != null)
            {
                authHeader = authHeader.Trim();
            }

            // Make sure we have a value to decode.
            if(!String.IsNullOrEmpty(authHeader))
            {
                try
                {
                    string[] splitSegments = authHeader.Split(new[] {' '});
                    if(splitSegments.Length == 2 && splitSegments[0].Equals("basic", StringComparison.OrdinalIgnoreCase))
                    {
                        authHeader = Encoding.UTF8.GetString(Convert.FromBase64String(splitSegments[1]));
                        splitSegments = new[] {"", ""};
                        int offset = authHeader.IndexOf(':');
                        if(offset > 0)
                        {
                            splitSegments[0] = authHeader.Substring(0, offset);
                            splitSegments[1] = authHeader.Substring(offset + 1);
                        }
                        return splitSegments;
                    }
                }
                catch // Just to make sure nothing goes really wrong
                {
                    // nothing to do here
                }
            }
            return null;
        }

        #endregion -------------------------------------------------------------|



    }
}
