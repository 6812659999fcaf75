/*
 * Constants naming resource keys, paired with a lookup that resolves those keys to text for the
 * current UI culture.
 */
using System.Resources;

namespace HeliosInstaller.Worker
{
    public class ResStrings
    {
        public const string baixando_arquivos = "baixando_arquivos";
        public const string baixando_porcentagem = "baixando_porcentagem";
        public const string extraindo_arquivos = "extraindo_arquivos";
        public const string extraindo_excecao = "extraindo_excecao";
        public const string excluindo_excecao = "excluindo_excecao";
        public const string excluindo_diretorios = "excluindo_diretorios";
        public const string excluindo_arquivos = "excluindo_arquivos";

        /// <summary>
        /// Built once and shared by every call. It looks for resources whose base name is the
        /// type's full name, HeliosInstaller.Worker.ResStrings.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(ResStrings));

        public static string GetString(string name)
        {
            return resourceManager.GetString(name);
        }
    }
}
