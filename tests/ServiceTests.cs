/*
 * Runs the app's service helpers end to end against a stub server. The tests cover a rates fetch
 * that reports through a callback, payer lookups by UNP that either fill a result or return error
 * text, and a clock check against a server Date header. Expected strings match the stub's fixed
 * data.
 */
using System;
using System.Threading;
using GovPortalsApp;
using Xunit;

namespace GovPortalsApp.Tests
{
    // Против сервера-заглушки stubs/gov-services, который запускает tests/run.sh
    public class ServiceTests
    {
        [Fact]
        public void RatesLineHoldsUsdAndRubFromRatesFile()
        {
            string line = null;
            // The fetch reports through a callback, so this event blocks the test until it runs.
            // WaitOne gives up after 10000 ms, and the assert then fails instead of hanging.
            ManualResetEvent done = new ManualResetEvent(false);
            NbrbRatesHelper.FetchRatesAsync(delegate(string text) { line = text; done.Set(); });
            Assert.True(done.WaitOne(10000));
            Assert.Equal("НБРБ: USD 2.9514  •  100 RUB 3.7218", line);
        }

        [Fact]
        public void PayerIsLookedUpInRegister()
        {
            // Input with a prefix and spaces still yields the bare nine digits in Unp.
            UnpResult r = UnpChecker.Lookup("УНП 790 456 123");
            Assert.True(r.Success, r.ErrorMessage);
            Assert.Equal("790456123", r.Unp);
            Assert.Equal("Частное унитарное предприятие \"Полесская пасека\"", r.FullName);
            Assert.Equal("ЧУП \"Полесская пасека\"", r.ShortName);
            Assert.Equal("г. Пинск, ул. Лесная, 8", r.Address);
            Assert.Equal("05.06.2009", r.RegDate);
            Assert.Equal("Инспекция МНС по г. Пинску", r.TaxOffice);
            Assert.Equal("L", r.StatusCode);
            Assert.Equal("Ликвидирован", r.StatusName);
            Assert.Equal("21.11.2022", r.LiqDate);
        }

        [Fact]
        public void UnknownOrMalformedUnpGivesErrorText()
        {
            UnpResult unknown = UnpChecker.Lookup("100000001");
            Assert.False(unknown.Success);
            Assert.Equal("УНП 100000001 не найден в государственном реестре плательщиков (ГРП МНС).", unknown.ErrorMessage);

            // Eight digits fail the format check, so the error text differs from the not-found
            // case.
            UnpResult malformed = UnpChecker.Lookup("19177155");
            Assert.False(malformed.Success);
            Assert.Equal("Введите ровно 9 цифр УНП (например: 191771556)", malformed.ErrorMessage);
        }

        [Fact]
        public void ClockAgreesWithServerDateHeader()
        {
            string details;
            Assert.True(SystemDiagnoser.CheckTimeSync(out details), details);
            // The details must end with a reported drift of 0 or 1 followed by the check mark.
            Assert.Matches("рассинхрон [01] с\\) ✓$", details);
        }
    }
}
