/*
 * Tests the licence check, which keeps its state in two registry values under
 * HKCU\Software\VentaFacil: "PrimerDia" starts the trial and "Activacion" holds a key. Each test
 * first clears both values with Limpio. It then writes the dates or keys it needs and reads the
 * result through Licencia.Evaluar, Licencia.Activar or the FormLicencia.Comprobar screen. The last
 * test checks that the installation code and key read the same however the user types them, using
 * a test secret with LicenciaNucleo.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using VentaFacil.Core;
using VentaFacil.Forms.Licenciamiento;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>La licencia vive en HKCU\Software\VentaFacil (tests/correr da a Mono un HOME propio).</summary>
    public class LicenciaTests
    {
        /// <summary>
        /// Writes one value, or deletes it when valor is null. CreateSubKey opens the key or
        /// creates it. DeleteValue with false does not throw when the value is already gone.
        /// </summary>
        static void Registro(string nombre, string valor)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\VentaFacil"))
            {
                if (valor == null) k.DeleteValue(nombre, false); else k.SetValue(nombre, valor);
            }
        }

        /// <summary>
        /// Removing both values makes Evaluar treat the run as a first start.
        /// </summary>
        static void Limpio() { Registro("Activacion", null); Registro("PrimerDia", null); }

        // JOBS.md 1
        [Fact]
        public void PruebaDeTreintaDiasDesdeElPrimerArranque()
        {
            // With nothing stored, the trial starts today: a full 30 days, and Comprobar lets the
            // program continue.
            Limpio();
            InfoLicencia info = Licencia.Evaluar();
            Assert.Equal(EstadoLicencia.Prueba, info.Estado);
            Assert.Equal(30, info.DiasRestantes);
            Assert.True(FormLicencia.Comprobar());
            // La última semana avisa al arrancar, y se puede seguir con la prueba.
            Registro("PrimerDia", DateTime.Today.AddDays(-25).ToString("yyyy-MM-dd"));
            // A first day 25 days back leaves 30 - 25 = 5 days.
            Assert.Equal(5, Licencia.Evaluar().DiasRestantes);
            // In the last week Comprobar shows its form, and pressing "Continuar con la prueba"
            // makes it return true.
            Assert.True(Pantalla.Responder(() => FormLicencia.Comprobar(), f => Pantalla.Oprimir(f, "Continuar con la prueba")));
        }

        // JOBS.md 1
        [Fact]
        public void PasadaLaPruebaElInicioSoloOfreceActivarOSalir()
        {
            Limpio();
            // 40 days back is past the 30, so the state is Vencida and the reason mentions the
            // trial.
            Registro("PrimerDia", DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd"));
            InfoLicencia info = Licencia.Evaluar();
            Assert.Equal(EstadoLicencia.Vencida, info.Estado);
            Assert.Contains("prueba", info.Motivo);
            // Un primer día posterior a hoy (el reloj atrasado) tampoco da días de prueba.
            Registro("PrimerDia", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));
            // With the trial over, the form has no continue button, and "Salir" makes Comprobar
            // return false.
            bool sigue = Pantalla.Responder(() => FormLicencia.Comprobar(), f =>
            {
                Assert.DoesNotContain(Pantalla.Todos(f), c => c.Text == "Continuar con la prueba");
                Pantalla.Oprimir(f, "Salir");
            });
            Assert.False(sigue);
        }

        // JOBS.md 1
        [Fact]
        public void UnaActivacionDeOtraComputadoraNoVale()
        {
            Limpio();
            // A 16-character value that does not match this machine's code counts as expired.
            Registro("Activacion", "ABCDEFGHJKLMNPQR");
            InfoLicencia info = Licencia.Evaluar();
            Assert.Equal(EstadoLicencia.Vencida, info.Estado);
            Assert.Contains("no corresponde a esta computadora", info.Motivo);
        }

        // JOBS.md 1
        [Fact]
        public void ActivarRechazaUnaClaveInventadaYUnaVacia()
        {
            Limpio();
            // Lowercase with dashes still counts as 16 characters and fails only on the machine
            // check. Eight characters fails on length, and blanks and dashes alone read as an
            // empty key.
            Assert.StartsWith("La clave no corresponde a esta computadora", Licencia.Activar("abcd-efgh-ijkl-mnop"));
            Assert.StartsWith("La clave debe tener 16", Licencia.Activar("ABCD-EFGH"));
            Assert.StartsWith("Escriba la clave", Licencia.Activar(" - \n"));
            // None of the rejected keys was stored, so the trial state stays unchanged.
            Assert.Equal(EstadoLicencia.Prueba, Licencia.Evaluar().Estado);
        }

        // JOBS.md 1
        [Fact]
        public void ElCodigoDelEquipoYLaClaveSeEscribenComoSeDictan()
        {
            // The code is three groups of four Base32 characters, and it is the same on every
            // call.
            string codigo = Licencia.CodigoInstalacion();
            Assert.Matches("^[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}$", codigo);
            Assert.Equal(codigo, Licencia.CodigoInstalacion());
            // Con un secreto de prueba (no el del programa): la clave se acepta como la teclee el usuario.
            string clave = LicenciaNucleo.GenerarClave(codigo.ToLowerInvariant().Replace("-", " "), "secreto de prueba");
            Assert.Matches("^[A-Z2-7]{4}(-[A-Z2-7]{4}){3}$", clave);
            string motivo;
            // Verificar accepts lowercase, newlines in place of dashes and surrounding spaces.
            Assert.True(LicenciaNucleo.Verificar(codigo, " " + clave.ToLowerInvariant().Replace("-", "\n") + " ", "secreto de prueba", out motivo));
            // Base32.Codificar gives uppercase text with no padding characters.
            Assert.Equal("MZXW6YTBOI", Base32.Codificar(System.Text.Encoding.ASCII.GetBytes("foobar")));
        }
    }
}
