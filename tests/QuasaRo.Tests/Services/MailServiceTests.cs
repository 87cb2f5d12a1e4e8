using System;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Mail;
using QuasaRo.Core.Mail.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuasaRo.Tests.Services
{
    public class MailServiceTests : IClassFixture<MailServerStandIn>
    {
        readonly MailServerStandIn _standIn;

        public MailServiceTests(MailServerStandIn standIn)
        {
            _standIn = standIn;
        }

        IEmailService CreateService(string apiKey = "SG.test")
        {
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
            services.AddMailService(o =>
            {
                o.SendGridApiKey = apiKey;
                o.SenderEmailAddress = "noreply@quasaro.test";
                o.SenderName = "QuasaRo";
                o.SendGridConsentTemplateId = "d-consent";
                o.SendGridHost = _standIn.BaseUrl;
            });
            return services.BuildServiceProvider().GetRequiredService<IEmailService>();
        }

        static JToken Received(MailServerStandIn standIn, string to)
        {
            foreach (var mail in JArray.Parse(standIn.Get("/v3/received")))
                if ((string)mail["personalizations"][0]["to"][0]["email"] == to)
                    return mail;
            return null;
        }

        [Fact]
        public void SendAsync_MailArrivesWithPlainTextPart()
        {
            var response = CreateService().SendAsync(new EmailMessage
            {
                To = new EmailAddress("anna@quasaro.test", "Anna"),
                Subject = "Hello",
                HtmlBody = "<p>Hello</p><p>World<br>!</p>"
            }).Result;

            Assert.True(response.Success, response.Message);
            var mail = Received(_standIn, "anna@quasaro.test");
            Assert.Equal("noreply@quasaro.test", (string)mail["from"]["email"]);
            Assert.Equal("Hello", (string)mail["personalizations"][0]["subject"]);
            Assert.Equal("\r\nHello\r\nWorld\r\n!", (string)mail["content"][0]["value"]);
        }

        [Fact]
        public void SendAsync_TemplateMailCarriesTemplateData()
        {
            var response = CreateService().SendAsync(new EmailMessage
            {
                To = new EmailAddress("bo@quasaro.test", null),
                Template = new SendGridTemplate { Subject = "Consent", ButtonLink = "http://127.0.0.1/consent" }
            }).Result;

            Assert.True(response.Success, response.Message);
            var mail = Received(_standIn, "bo@quasaro.test");
            Assert.Equal("d-consent", (string)mail["template_id"]);
            Assert.Equal("http://127.0.0.1/consent", (string)mail["personalizations"][0]["dynamic_template_data"]["consent_button_link"]);
        }

        [Fact]
        public void SendAsync_WithoutApiKey_FailsWithoutSending()
        {
            var response = CreateService(apiKey: "").SendAsync(new EmailMessage { To = new EmailAddress("cy@quasaro.test", null), HtmlBody = "x" }).Result;

            Assert.False(response.Success);
            Assert.Contains("SendGridApiKey", response.Message);
            Assert.Null(Received(_standIn, "cy@quasaro.test"));
        }
    }
}
