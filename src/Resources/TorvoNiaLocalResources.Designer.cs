// The accessor of TorvoNiaLocalResources.resx: the plug-in's user text, looked up by name.
using System.Resources;

namespace Brarovo.Front.Api.TorvoNia.Resources
{
    internal static class TorvoNiaLocalResources
    {
        private static readonly ResourceManager resourceManager = new ResourceManager(
            "Brarovo.Front.Api.TorvoNia.Resources.TorvoNiaLocalResources", typeof(TorvoNiaLocalResources).Assembly);

        private static string Get(string name) => resourceManager.GetString(name);

        internal static string Confirm => Get(nameof(Confirm));
        internal static string ConfirmCashInOperation => Get(nameof(ConfirmCashInOperation));
        internal static string ConfirmCashOutOperation => Get(nameof(ConfirmCashOutOperation));
        internal static string ConfirmOperationWithPrepay => Get(nameof(ConfirmOperationWithPrepay));
        internal static string ConfirmRefundOperation => Get(nameof(ConfirmRefundOperation));
        internal static string ConfirmSaleOperation => Get(nameof(ConfirmSaleOperation));
        internal static string ConnectionError => Get(nameof(ConnectionError));
        internal static string DataSyncButton => Get(nameof(DataSyncButton));
        internal static string DataSyncOK => Get(nameof(DataSyncOK));
        internal static string DepartmentNotFoundError => Get(nameof(DepartmentNotFoundError));
        internal static string DeviceOperationError => Get(nameof(DeviceOperationError));
        internal static string ErrorDescription_101 => Get(nameof(ErrorDescription_101));
        internal static string ErrorDescription_102 => Get(nameof(ErrorDescription_102));
        internal static string ErrorDescription_103 => Get(nameof(ErrorDescription_103));
        internal static string ErrorDescription_104 => Get(nameof(ErrorDescription_104));
        internal static string ErrorDescription_105 => Get(nameof(ErrorDescription_105));
        internal static string ErrorDescription_111 => Get(nameof(ErrorDescription_111));
        internal static string ErrorDescription_112 => Get(nameof(ErrorDescription_112));
        internal static string ErrorDescription_113 => Get(nameof(ErrorDescription_113));
        internal static string ErrorDescription_121 => Get(nameof(ErrorDescription_121));
        internal static string ErrorDescription_141 => Get(nameof(ErrorDescription_141));
        internal static string ErrorDescription_142 => Get(nameof(ErrorDescription_142));
        internal static string ErrorDescription_143 => Get(nameof(ErrorDescription_143));
        internal static string ErrorDescription_144 => Get(nameof(ErrorDescription_144));
        internal static string ErrorDescription_145 => Get(nameof(ErrorDescription_145));
        internal static string ErrorDescription_151 => Get(nameof(ErrorDescription_151));
        internal static string ErrorDescription_152 => Get(nameof(ErrorDescription_152));
        internal static string ErrorDescription_153 => Get(nameof(ErrorDescription_153));
        internal static string ErrorDescription_154 => Get(nameof(ErrorDescription_154));
        internal static string ErrorDescription_155 => Get(nameof(ErrorDescription_155));
        internal static string ErrorDescription_156 => Get(nameof(ErrorDescription_156));
        internal static string ErrorDescription_157 => Get(nameof(ErrorDescription_157));
        internal static string ErrorDescription_158 => Get(nameof(ErrorDescription_158));
        internal static string ErrorDescription_159 => Get(nameof(ErrorDescription_159));
        internal static string ErrorDescription_160 => Get(nameof(ErrorDescription_160));
        internal static string ErrorDescription_161 => Get(nameof(ErrorDescription_161));
        internal static string ErrorDescription_162 => Get(nameof(ErrorDescription_162));
        internal static string ErrorDescription_163 => Get(nameof(ErrorDescription_163));
        internal static string ErrorDescription_164 => Get(nameof(ErrorDescription_164));
        internal static string ErrorDescription_165 => Get(nameof(ErrorDescription_165));
        internal static string ErrorDescription_166 => Get(nameof(ErrorDescription_166));
        internal static string ErrorDescription_167 => Get(nameof(ErrorDescription_167));
        internal static string ErrorDescription_168 => Get(nameof(ErrorDescription_168));
        internal static string ErrorDescription_169 => Get(nameof(ErrorDescription_169));
        internal static string ErrorDescription_170 => Get(nameof(ErrorDescription_170));
        internal static string ErrorDescription_171 => Get(nameof(ErrorDescription_171));
        internal static string ErrorDescription_172 => Get(nameof(ErrorDescription_172));
        internal static string ErrorDescription_173 => Get(nameof(ErrorDescription_173));
        internal static string ErrorDescription_174 => Get(nameof(ErrorDescription_174));
        internal static string ErrorDescription_175 => Get(nameof(ErrorDescription_175));
        internal static string ErrorDescription_176 => Get(nameof(ErrorDescription_176));
        internal static string ErrorDescription_177 => Get(nameof(ErrorDescription_177));
        internal static string ErrorDescription_178 => Get(nameof(ErrorDescription_178));
        internal static string ErrorDescription_179 => Get(nameof(ErrorDescription_179));
        internal static string ErrorDescription_180 => Get(nameof(ErrorDescription_180));
        internal static string ErrorDescription_181 => Get(nameof(ErrorDescription_181));
        internal static string ErrorDescription_182 => Get(nameof(ErrorDescription_182));
        internal static string ErrorDescription_183 => Get(nameof(ErrorDescription_183));
        internal static string ErrorDescription_184 => Get(nameof(ErrorDescription_184));
        internal static string ErrorDescription_185 => Get(nameof(ErrorDescription_185));
        internal static string ErrorDescription_186 => Get(nameof(ErrorDescription_186));
        internal static string ErrorDescription_187 => Get(nameof(ErrorDescription_187));
        internal static string ErrorDescription_188 => Get(nameof(ErrorDescription_188));
        internal static string ErrorDescription_189 => Get(nameof(ErrorDescription_189));
        internal static string ErrorDescription_190 => Get(nameof(ErrorDescription_190));
        internal static string ErrorDescription_191 => Get(nameof(ErrorDescription_191));
        internal static string ErrorDescription_192 => Get(nameof(ErrorDescription_192));
        internal static string ErrorDescription_193 => Get(nameof(ErrorDescription_193));
        internal static string ErrorDescription_195 => Get(nameof(ErrorDescription_195));
        internal static string ErrorDescription_400 => Get(nameof(ErrorDescription_400));
        internal static string ErrorDescription_402 => Get(nameof(ErrorDescription_402));
        internal static string ErrorDescription_403 => Get(nameof(ErrorDescription_403));
        internal static string ErrorDescription_404 => Get(nameof(ErrorDescription_404));
        internal static string ErrorDescription_408 => Get(nameof(ErrorDescription_408));
        internal static string ErrorDescription_500 => Get(nameof(ErrorDescription_500));
        internal static string ErrorDescription_615 => Get(nameof(ErrorDescription_615));
        internal static string ErrorUnknown => Get(nameof(ErrorUnknown));
        internal static string IncorrectResponseError => Get(nameof(IncorrectResponseError));
        internal static string LoginError => Get(nameof(LoginError));
        internal static string No => Get(nameof(No));
        internal static string NoResponseError => Get(nameof(NoResponseError));
        internal static string OrderCanceled => Get(nameof(OrderCanceled));
        internal static string OrderNotFoundError => Get(nameof(OrderNotFoundError));
        internal static string PluginNotConfigured => Get(nameof(PluginNotConfigured));
        internal static string TinEnterName => Get(nameof(TinEnterName));
        internal static string TinEnterTitle => Get(nameof(TinEnterTitle));
        internal static string TinHint => Get(nameof(TinHint));
        internal static string TinLengthError => Get(nameof(TinLengthError));
        internal static string Yes => Get(nameof(Yes));
        internal static string YesWithTin => Get(nameof(YesWithTin));
    }
}
