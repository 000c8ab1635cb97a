/*
 * Login window that trades the typed email and password for a bearer token from a remote token
 * service. On success it stores the token in VariablesGlobales.Token and opens Main. ObtenerToken
 * sends the credentials, together with a fixed client id and secret, as one JSON POST and returns
 * the raw response body. The click handler decides success by looking for a bearer_token key in
 * that text.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Windows;
using VigiaencriptaInstanciaWfpEndpoins.Models;

namespace VigiaencriptaInstanciaWfpEndpoins.Vistas
{
    public partial class Login : Window
    {
        //POST api/v2/client_credentials/get_token
        public string ObtenerToken(string mail, string contraseña) //SE OBTIENE TOKEN
        {
            string clientId = "YOUR_CLIENT_ID";
            string clientSecret = "YOUR_CLIENT_SECRET";
            string userId = mail;
            string userPassword = contraseña;
            string arg = JsonConvert.SerializeObject(new { clientId, clientSecret, userId, userPassword });
            RestClientOptions options = new RestClientOptions("https://auth.vendor.example/oauth2/v2/client_credentials/get_token");
            RestClient client = new RestClient(options);
            RestRequest request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("application/json", arg, ParameterType.RequestBody);
            // Execute does not throw on a failed request, and an error status with a body is still
            // returned as text; only a null Content is treated as a connection problem.
            RestResponse response = client.Execute(request);
            string resultado = response.Content;
            if (resultado != null)
            {
                return resultado;
            }
            else
            {
                MessageBox.Show("Verifique su conexion a intenet e intentelo de nuevo, o compuebe que tiene acceso a api1", "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        public Login()
        {
            InitializeComponent();
        }
        private void Button_Iniciar_Click(object sender, RoutedEventArgs e)
        {
            if (txtusuario.Text == "" || txtcontraseña.Password == "")
            {
                MessageBox.Show("Usuario y/o contraseña se encuentra vacio", "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var tokenData = ObtenerToken(txtusuario.Text, txtcontraseña.Password);
            if (tokenData == null)
            {
                return;
            }
            // Success is judged on exact text, so a body with a space before the colon counts as a
            // failed login.
            if (tokenData.Contains("\"bearer_token\":"))
            {
                var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(tokenData);
                string accessToken = values["bearer_token"];
                // The stored token is the parsed bearer_token value, whatever the other keys and
                // their order. Main sends it as the Bearer header on every upload.
                VariablesGlobales.Token = accessToken;
                Main main = new Main();
                main.Show();
                // The login window is hidden rather than closed once Main is shown.
                this.Hide();
            }
            else
            {
                MessageBox.Show("Email y/o contraseña incorrecto", "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtcontraseña.Password = "";
                txtusuario.Text = "";
            }
        }

        /// <summary>
        /// Accepts only a body that starts with exactly {"bearer_token":" (the 17 characters
        /// compared), then removes that prefix and every "}, so {"bearer_token":"abc"} gives abc
        /// and true. Any other body leaves cleanToken empty and returns false, as does a null
        /// rawToken, whose exception is caught and logged. A one-character token also fails,
        /// because more than one character is required.
        /// </summary>
        public static bool TryFormatRawTokenV2(string rawToken, out string cleanToken)
        {
            cleanToken = "";
            bool result; //Success/Fail
            try
            {
                if (rawToken.Length > 17 && rawToken.Substring(0, 17).Equals("{\"bearer_token\":\""))
                {
                    cleanToken = rawToken.Replace("{\"bearer_token\":\"", "").Replace("\"}", "");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error al convertir token de base64Url a base64. " + e.Message);
            }
            finally
            {
                result = ((cleanToken is not null) && cleanToken.Length > 1);
            }
            return result;
        }
    }
}
