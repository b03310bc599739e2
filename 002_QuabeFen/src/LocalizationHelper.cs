/*
 * Holds the application's user-interface strings in one static, in-memory table and returns them
 * by text id and language code. The table is filled when the class is first used, so no setup call
 * is needed before the first lookup. GetText reads the table with two fallbacks. It first tries
 * the requested language, then the "pt" table, and finally returns the id itself, so a missing
 * entry shows up as its id rather than as an exception. AddTranslation writes into the same table
 * at run time and can create a new language on its first write. Those writes are visible at once
 * to GetText, GetSupportedLanguages and IsLanguageSupported, because all four work on the same
 * dictionaries.
 */
using System.Collections.Generic;

namespace QuabeFen
{
    /// <summary>
    /// Sistema de localização da aplicação
    /// </summary>
    public static class LocalizationHelper
    {
        /// <summary>
        /// Outer key is a language code ("pt", "en", "es"); inner key is a text id shared across
        /// languages, mapped to the display string. Values are stored and returned exactly as
        /// written. Some are composite-format templates with {0}/{1}, some carry HTML such as
        /// &lt;strong&gt; or literal \n line breaks, and the caller must fill or render them. The
        /// ["k"] = v initializer form assigns through the indexer, so an id repeated inside one
        /// language keeps its later value instead of throwing. readonly fixes only the reference,
        /// and AddTranslation can still change the contents. The default comparer is ordinal and
        /// case-sensitive for both codes and ids.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>
        {
            // Português
            ["pt"] = new Dictionary<string, string>
            {
                ["AppName"] = "ZendeNor",
                ["AppTitle"] = "{0} v{1}",
                ["UrlLabel"] = "Endereço:",
                ["FullscreenLabel"] = "Iniciar em ecrã completo:",
                ["XmlPrintersLabel"] = "Usar impressoras XML:",
                ["FullLoggingLabel"] = "Log completo:",
                ["LanguageLabel"] = "Idioma:",
                ["ExitButton"] = "Sair da aplicação",
                ["ResetButton"] = "Valores iniciais",
                ["ApplyButton"] = "Aplicar alterações",
                ["CancelButton"] = "Cancelar",
                ["DownloadButton"] = "Download WebView2",
                ["RestartNowButton"] = "Reiniciar Agora",
                ["RestartLaterButton"] = "Mais Tarde",
                ["DownloadWebView2"] = "Transferir WebView2",
                ["ExitApp"] = "Sair",
                ["ContinueAnyway"] = "Continuar Mesmo Assim",
                ["ViewDetails"] = "Ver Detalhes",
                ["ForceRevalidationButton"] = "Forçar Revalidação do Sistema",
                ["UrlPlaceholder"] = "Digite o URL...",
                ["Ready"] = "Pronto",
                ["LanguageChanged"] = "Idioma alterado com sucesso",
                ["SettingsApplied"] = "Definições aplicadas com sucesso",
                ["SettingsReset"] = "Definições restauradas",
                ["LoggingEnabledMessage"] = "Log completo ativado",
                ["LoggingDisabledMessage"] = "Apenas erros no log",
                ["EnterUrl"] = "Por favor, insira um URL",
                ["InvalidUrl"] = "URL inválida",
                ["PrinterNotFound"] = "Impressora não encontrada",
                ["PrintSuccess"] = "Impressão enviada com sucesso",
                ["PrintError"] = "Erro na impressão",
                ["XmlPrintersTooltip"] = "Ativa o suporte para impressoras XML (requer reinicialização)",

                // Página de boas-vindas
                ["WelcomeTitle"] = "Bem-vindo ao ZendeNor!",
                ["WelcomeSubtitle"] = "Navegador especializado para o Peltetor4 com recursos avançados de impressão e integração",
                ["InstructionsTitle"] = "Como começar:",
                ["Step1"] = "Clique no botão de configuração <strong>⚙️</strong> canto inferior esquerdo",
                ["Step2"] = "Insira o endereço da sua aplicação web no campo URL",
                ["Step3"] = "Configure suas preferências de idioma, ecrã completo e registos",
                ["Step4"] = "Clique em <strong>\"Aplicar alterações\"</strong> para navegar para a aplicação",

                // Página de erro
                ["ErrorTitle"] = "Erro de Navegação",
                ["ErrorDefault"] = "Não foi possível carregar a página solicitada.",
                ["ErrorPrefix"] = "Erro ao carregar:",
                ["ErrorInstructionsTitle"] = "Como resolver:",
                ["ErrorStep1"] = "Verifique sua ligação à internet",
                ["ErrorStep2"] = "Confirme o endereço URL nas configurações <strong>⚙️</strong>",
                ["ErrorStep3"] = "Verifique se o servidor da aplicação está acessível",

                // Mensagens de erro de navegação
                ["NavigationCancelled"] = "Navegação foi cancelada",
                ["NavigationTimeout"] = "Timeout de ligação - verifique se o servidor está acessível",
                ["NavigationFailure"] = "Falha ao carregar a página - verifique sua ligação à internet e o URL",
                ["NavigationUnknownError"] = "Erro de navegação desconhecido",
                ["NavigationError"] = "Erro de Navegação",
                ["NoNetworkConnection"] = "Sem ligação à internet. Verifique a sua ligação de rede.",

                // Tela de loading
                ["LoadingTitle"] = "A inicializar a aplicação, por favor aguarde...",
                ["LoadingSubtitle"] = "Poderá demorar um pouco mais na primeira vez que é executado, por favor aguarde.",
                ["LoadingPage"] = "A carregar página...",

                // Erros de runtime
                ["RuntimeErrorTitle"] = "Erro: A configuração da aplicação falhou ou expirou.",
                ["RuntimeErrorBody"] = "Esta aplicação requer o 'WebView2 Runtime' para funcionar.\nPor favor, verifique a sua ligação à internet e reinicie a aplicação.\n\nSe o problema persistir, por favor instale-o manualmente.",
                ["ManualDownloadFallback"] = "Por favor, pesquise por 'WebView2 Runtime' e instale-o do site da Microsoft.",

                // Erros de inicialização
                ["InitializationError"] = "Erro ao inicializar a aplicação. Por favor, reinicie.",

                // Reinicialização
                ["RestartRequiredMessage"] = "As configurações de impressoras XML foram alteradas. Reinicie a aplicação para aplicar as alterações.",
                ["RestartRequiredTitle"] = "Reinicialização Necessária",
                ["RestartConfirmMessage"] = "Configurações de impressoras XML alteradas. Deseja reiniciar a aplicação agora para aplicar as alterações?",
                ["RestartingTitle"] = "A Reiniciar...",
                ["RestartingMessage"] = "Configurações de impressoras XML alteradas. A aplicação será reiniciada automaticamente para aplicar as alterações...",
                ["ManualRestartTitle"] = "Reinicialização Manual Necessária",
                ["ManualRestartMessage"] = "Não foi possível reiniciar automaticamente. Por favor feche e reinicie a aplicação manualmente para aplicar as alterações das impressoras XML.",
                ["RestartErrorMessage"] = "Erro durante o reinício da aplicação. Por favor reinicie manualmente.",
                ["RestartInfo"] = "Por favor, reinicie a aplicação para aplicar as alterações.",

                // Validação do sistema
                ["ValidationTitle"] = "Validação do Sistema",
                ["ValidationFailed"] = "A aplicação não pode iniciar",
                ["ValidationWarning"] = "Avisos de Sistema",
                ["ValidationPassed"] = "Sistema validado com sucesso",
                ["ValidationSummary"] = "Validação: {0} erros, {1} avisos",
                ["ResolveIssues"] = "Por favor, resolva estes problemas e reinicie a aplicação.",

                // Dialog validação
                ["NotFound"] = "Não encontrado",
                ["CheckingSystem"] = "A verificar sistema...",
                ["CheckingWebView2"] = "A verificar WebView2 Runtime...",
                ["CheckingWindowsVersion"] = "A verificar versão Windows...",
                ["CheckingMemory"] = "A verificar memória disponível...",
                ["CheckingDiskSpace"] = "A verificar espaço em disco...",
                ["CheckingPermissions"] = "A verificar permissões...",
                ["CheckingAR6Bridge"] = "A verificar AR6Bridge.exe...",
                ["CheckingDotNetRuntime"] = "A verificar .NET Runtime...",
                ["CheckingGraphics"] = "A verificar aceleração gráfica...",
                ["CheckingWebViewData"] = "A verificar pasta de dados WebView2...",

                // Erros específicos de validação
                ["WebView2NotInstalled"] = "Microsoft Edge WebView2 Runtime não está instalado.\n\nEste componente é necessário para a aplicação funcionar.\n\nTransfira e instale em:\nhttps://developer.microsoft.com/en-us/Microsoft-edge/webview2/?form=MA13LH#download",
                ["WebView2Outdated"] = "WebView2 Runtime versão {0} está desatualizada. Considere atualizar.",
                ["WebView2NotFunctional"] = "WebView2 Runtime está instalado mas não consegue inicializar: {0}",
                ["WebView2TestFailed"] = "WebView2 Runtime instalado mas não funcional",
                ["WindowsVersionTooOld"] = "Windows {0} não é suportado. É necessário Windows 10 versão 1809 ou superior.",
                ["WindowsBuildTooOld"] = "Windows 10 compilação {0} é muito antiga. É necessária a compilação 17763 (versão 1809) ou superior.",
                ["LowMemory"] = "Memória disponível baixa: {0} MB. A aplicação pode funcionar lentamente.",
                ["LowDiskSpace"] = "Espaço em disco reduzido: {0} MB disponível. A aplicação pode ter problemas ao gravar logs.",
                ["NoWritePermissions"] = "Não é possível escrever no diretório da aplicação. Os logs podem não ser guardados: {0}",
                ["AR6BridgeNotFound"] = "AR6Bridge.exe não encontrado. A impressão ActiveReports não estará disponível.",
                ["DotNetVersionOld"] = ".NET Runtime versão {0} pode ser antiga. Recomenda-se .NET 8 ou superior.",
                ["NoHardwareAcceleration"] = "Aceleração gráfica por hardware não disponível. A aplicação pode funcionar mais lentamente.",
                ["WebViewUserDataFolderError"] = "Erro ao aceder pasta de dados WebView2: {0}. A aplicação pode não funcionar corretamente.",

                // Forçar revalidação
                ["RevalidationTitle"] = "Revalidação do sistema",
                ["RevalidationMessage"] = "A aplicação irá revalidar o sistema no próximo arranque.",
                ["RevalidationOK"] = "OK",
                ["RevalidationInfo"] = "A cache de validação foi limpa. A aplicação será revalidada no próximo arranque.",
                ["ConfigSettings"] = "Configuração",
                ["PinLabel"] = "PIN de Segurança:",
                ["PinPlaceholder"] = "Inserir PIN (4-6 dígitos)",
                ["PinProtectionLabel"] = "Proteger configurações com PIN:",
                ["EnterPinTitle"] = "PIN Necessário",
                ["EnterPinMessage"] = "Insira o PIN para aceder às configurações:",
                ["PinIncorrect"] = "PIN incorreto. Tente novamente.",
                ["PinTooShort"] = "O PIN deve ter entre 4 e 6 dígitos.",
                ["PinSet"] = "PIN configurado com sucesso.",
                ["PinCleared"] = "Proteção por PIN removida.",
                ["PinKeypadTitle"] = "Inserir PIN",
                ["ShowCustomerScreenLabel"] = "Utilizar monitor de cliente",
                ["CustomerScreenNumberLabel"] = "Monitor de cliente",
                ["CustomerScreenTemplateLabel"] = "Modelo",
                ["CustomerScreenLinesLabel"] = "Número de linhas por coluna",
                ["CustomerScreenEffectLabel"] = "Animação no monitor de cliente",
                ["TemplateRightColumn"] = "1 Coluna do lado direito",
                ["TemplateLeftColumn"] = "1 Coluna do lado esquerdo",
                ["TemplateTwoColumns"] = "2 Colunas",
                ["EffectVideo"] = "Video",
                ["EffectSlideshow"] = "Slideshow",
                ["CustomerScreenEffectLabel"] = "Animação no monitor de cliente",
                ["MediaFolderLabel"] = "Pasta imagens/video",
                ["BrowseButton"] = "...",
                
                ["TabGeneral"] = "⚙️ Geral",
                ["TabCustomerScreen"] = "🖥️ Monitor de Cliente",
                ["RC_Discount"] = "Desconto",
                ["RC_Total"] = "Total",
                ["RC_Tip"] = "Gorjeta",
                ["RC_PartialTotal"] = "Parcial",
                ["RC_ToPay"] = "A pagar",
                ["RC_TotalPayed"] = "Total pago",
                ["RC_Change"] = "Troco",
                ["TestProduct1"] = "Coca-Cola 33cl",
                ["TestProduct2"] = "Hamburger Clássico",
                ["TestProduct3"] = "Batatas Fritas", 
                ["TestProduct4"] = "Pizza Margherita",
                ["TestProduct5"] = "Salada Caesar",
                ["ImageManagementTitle"] = "Gerir Imagens",
                ["UploadImages"] = "Carregar Imagens",
                ["RemoveAllImages"] = "Remover Todas",
                ["Close"] = "Fechar",
                ["NoImagesUploaded"] = "Nenhuma imagem carregada",
                ["ConfirmDelete"] = "Confirmar Eliminação",
                ["DeleteImage"] = "Tem certeza que deseja remover a imagem '{0}'?",
                ["ConfirmDeleteAllImages"] = "Remover Todas as Imagens?",
                ["ConfirmDeleteAllImagesMessage"] = "Tem certeza que deseja remover todas as imagens? Esta ação não pode ser desfeita.",
                ["SelectImageFiles"] = "Selecionar ficheiros de imagem",
                ["UploadingImages"] = "A carregar imagens...",
                ["Success"] = "Sucesso",
                ["Error"] = "Erro",
                ["Ok"] = "OK",
                ["Cancel"] = "Cancelar",
                ["Delete"] = "Eliminar", 
                
                ["DeletePrinter"] = "Tem certeza que deseja remover a imagem '{0}'?",
                ["FontSelectedLineColor"] = "Cores da linha selecionada:",
                ["FontUnselectedLineColor"] = "Cores da linha normal:",
                ["PreviewText"] = "Linha Ex",
                ["QuickColors"] = "Cores Rápidas",
                ["Apply"] = "Aplicar",
                ["TextColor"] = "Cor do Texto",
                ["BackgroundColor"] = "Cor do Fundo",
                ["ColorPickerTitle"] = "Escolha o destino da cor",


                // Rodapé
                ["FooterText"] = "<strong>©2025 belriTo.</strong> • Todos os direitos reservados."
            },

            // English
            ["en"] = new Dictionary<string, string>
            {
                ["AppName"] = "ZendeNor",
                ["AppTitle"] = "{0} v{1}",
                ["UrlLabel"] = "Address:",
                ["FullscreenLabel"] = "Start in fullscreen:",
                ["XmlPrintersLabel"] = "Use XML printers:",
                ["FullLoggingLabel"] = "Full logging:",
                ["LanguageLabel"] = "Language:",
                ["ExitButton"] = "Exit application",
                ["ResetButton"] = "Reset settings",
                ["ApplyButton"] = "Apply changes",
                ["CancelButton"] = "Cancel",
                ["DownloadButton"] = "Download WebView2",
                ["RestartNowButton"] = "Restart Now",
                ["RestartLaterButton"] = "Later",
                ["DownloadWebView2"] = "Download WebView2",
                ["ExitApp"] = "Exit",
                ["ContinueAnyway"] = "Continue Anyway",
                ["ViewDetails"] = "View Details",
                ["ForceRevalidationButton"] = "Force System Revalidation",
                ["UrlPlaceholder"] = "Enter URL...",
                ["Ready"] = "Ready",
                ["LanguageChanged"] = "Language changed successfully",
                ["SettingsApplied"] = "Settings applied successfully",
                ["SettingsReset"] = "Settings reset to defaults",
                ["LoggingEnabledMessage"] = "Full logging enabled",
                ["LoggingDisabledMessage"] = "Errors only logging",
                ["EnterUrl"] = "Please enter a URL",
                ["InvalidUrl"] = "Invalid URL",
                ["PrinterNotFound"] = "Printer not found",
                ["PrintSuccess"] = "Print sent successfully",
                ["PrintError"] = "Print error",
                ["XmlPrintersTooltip"] = "Enables XML printer support (requires restart)",

                ["WelcomeTitle"] = "Welcome to ZendeNor!",
                ["WelcomeSubtitle"] = "Specialized browser for Peltetor4 with advanced printing and integration features",
                ["InstructionsTitle"] = "Getting Started:",
                ["Step1"] = "Click the settings button <strong>⚙️</strong> in the bottom left corner",
                ["Step2"] = "Enter your web application address in the URL field",
                ["Step3"] = "Configure your language, fullscreen and logging preferences",
                ["Step4"] = "Click <strong>\"Apply changes\"</strong> to navigate to your application",

                ["ErrorTitle"] = "Navigation Error",
                ["ErrorDefault"] = "Could not load the requested page.",
                ["ErrorPrefix"] = "Error loading:",
                ["ErrorInstructionsTitle"] = "How to resolve:",
                ["ErrorStep1"] = "Check your internet connection",
                ["ErrorStep2"] = "Verify the URL address in settings <strong>⚙️</strong>",
                ["ErrorStep3"] = "Check if the application server is accessible",

                ["NavigationCancelled"] = "Navigation was cancelled",
                ["NavigationTimeout"] = "Connection timeout - please check if the server is accessible",
                ["NavigationFailure"] = "Failed to load page - please check your internet connection and the URL",
                ["NavigationUnknownError"] = "Unknown navigation error occurred",
                ["NavigationError"] = "Navigation Error",
                ["NoNetworkConnection"] = "No internet connection. Please check your network connection.",

                ["LoadingTitle"] = "Initializing app, please wait...",
                ["LoadingSubtitle"] = "It may take a little longer the first time it runs. Please wait.",
                ["LoadingPage"] = "Loading page...",

                ["RuntimeErrorTitle"] = "Error: App setup failed or timed out.",
                ["RuntimeErrorBody"] = "This app requires the 'WebView2 Runtime' to work.\n\nPlease check your internet connection and restart the app.\n\nIf the problem continues, please install it manually.",
                ["ManualDownloadFallback"] = "Please search for 'WebView2 Runtime' and install it from Microsoft's website.",

                ["InitializationError"] = "Failed to initialize the application. Please restart.",

                ["RestartRequiredMessage"] = "XML printer settings have been changed. Please restart the application to apply the changes.",
                ["RestartRequiredTitle"] = "Restart Required",
                ["RestartConfirmMessage"] = "XML printer settings changed. Do you want to restart the application now to apply changes?",
                ["RestartingTitle"] = "Restarting...",
                ["RestartingMessage"] = "XML printer settings changed. Application will restart automatically to apply changes...",
                ["ManualRestartTitle"] = "Manual Restart Required",
                ["ManualRestartMessage"] = "Unable to restart automatically. Please close and restart the application manually to apply XML printer changes.",
                ["RestartErrorMessage"] = "Error during application restart. Please restart manually.",
                ["RestartInfo"] = "Please restart the application to apply changes.",

                ["ValidationTitle"] = "System Validation",
                ["ValidationFailed"] = "Application cannot start",
                ["ValidationWarning"] = "System Warnings",
                ["ValidationPassed"] = "System validated successfully",
                ["ValidationSummary"] = "Validation: {0} errors, {1} warnings",
                ["ResolveIssues"] = "Please resolve these issues and restart the application.",

                ["NotFound"] = "Not found",
                ["CheckingSystem"] = "Checking system...",
                ["CheckingWebView2"] = "Checking WebView2 Runtime...",
                ["CheckingWindowsVersion"] = "Checking Windows version...",
                ["CheckingMemory"] = "Checking available memory...",
                ["CheckingDiskSpace"] = "Checking disk space...",
                ["CheckingPermissions"] = "Checking permissions...",
                ["CheckingAR6Bridge"] = "Checking AR6Bridge.exe...",
                ["CheckingDotNetRuntime"] = "Checking .NET Runtime...",
                ["CheckingGraphics"] = "Checking graphics acceleration...",
                ["CheckingWebViewData"] = "Checking WebView2 data folder...",

                ["WebView2NotInstalled"] = "Microsoft Edge WebView2 Runtime is not installed.\n\nThis component is required for the application to function.\n\nPlease download and install from:\nhttps://developer.microsoft.com/en-us/Microsoft-edge/webview2/?form=MA13LH#download",
                ["WebView2Outdated"] = "WebView2 Runtime version {0} is outdated. Consider updating.",
                ["WebView2NotFunctional"] = "WebView2 Runtime is installed but cannot initialize: {0}",
                ["WebView2TestFailed"] = "WebView2 Runtime installed but non-functional",
                ["WindowsVersionTooOld"] = "Windows {0} is not supported. Windows 10 version 1809 or later is required.",
                ["WindowsBuildTooOld"] = "Windows 10 build {0} is too old. Build 17763 (version 1809) or later is required.",
                ["LowMemory"] = "Low memory available: {0} MB. Application may run slowly.",
                ["LowDiskSpace"] = "Low disk space: {0} MB available. Application may have issues writing logs.",
                ["NoWritePermissions"] = "Cannot write to application directory. Logs may not be saved: {0}",
                ["AR6BridgeNotFound"] = "AR6Bridge.exe not found. ActiveReports printing will not be available.",
                ["DotNetVersionOld"] = ".NET Runtime version {0} may be old. .NET 8 or higher is recommended.",
                ["NoHardwareAcceleration"] = "Hardware graphics acceleration not available. Application may run slower.",
                ["WebViewUserDataFolderError"] = "Error accessing WebView2 data folder: {0}. Application may not work correctly.",

                // Force revalidation
                ["RevalidationTitle"] = "Revalidation",
                ["RevalidationMessage"] = "System validation cache cleared. App will revalidate on next restart.",
                ["RevalidationOK"] = "OK",
                ["RevalidationInfo"] = "Validation cache cleared. The application will be revalidated on next startup.",
                ["ConfigSettings"] = "Settings",
                ["PinLabel"] = "Security PIN:",
                ["PinPlaceholder"] = "Enter PIN (4-6 digits)",
                ["PinProtectionLabel"] = "Protect settings with PIN:",
                ["EnterPinTitle"] = "PIN Required",
                ["EnterPinMessage"] = "Enter PIN to access settings:",
                ["PinIncorrect"] = "Incorrect PIN. Please try again.",
                ["PinTooShort"] = "PIN must be between 4 and 6 digits.",
                ["PinSet"] = "PIN successfully configured.",
                ["PinCleared"] = "PIN protection removed.",
                ["PinKeypadTitle"] = "Enter PIN",
                ["ShowCustomerScreenLabel"] = "Use customer screen",
                ["CustomerScreenNumberLabel"] = "Customer screen",
                ["CustomerScreenTemplateLabel"] = "Model",
                ["CustomerScreenLinesLabel"] = "Number of lines per column",
                ["CustomerScreenEffectLabel"] = "Customer screen animation",
                ["TemplateRightColumn"] = "1 Column on the right side",
                ["TemplateLeftColumn"] = "1 Column on the left side",
                ["TemplateTwoColumns"] = "2 Columns",
                ["EffectVideo"] = "Video",
                ["EffectSlideshow"] = "Slideshow",
                ["CustomerScreenEffectLabel"] = "Customer screen animation",
                ["MediaFolderLabel"] = "Images/Video folder",
                ["BrowseButton"] = "...",
               
                ["TabGeneral"] = "⚙️ General",
                ["TabCustomerScreen"] = "🖥️ Customer Screen",
                ["RC_Discount"] = "Discount",
                ["RC_Total"] = "Total",
                ["RC_Tip"] = "Tip",
                ["RC_PartialTotal"] = "Subtotal",
                ["RC_ToPay"] = "To Pay",
                ["RC_TotalPayed"] = "Total Paid",
                ["RC_Change"] = "Change",
                ["TestProduct1"] = "Coca-Cola 33cl",
                ["TestProduct2"] = "Classic Burger",
                ["TestProduct3"] = "French Fries", 
                ["TestProduct4"] = "Margherita Pizza",
                ["TestProduct5"] = "Caesar Salad",
                ["ImageManagementTitle"] = "Manage Images",
                ["UploadImages"] = "Upload Images",
                ["RemoveAllImages"] = "Remove All Images",
                ["Close"] = "Close",
                ["NoImagesUploaded"] = "No images uploaded",
                ["ConfirmDelete"] = "Confirm Delete",
                ["DeleteImage"] = "Are you sure you want to delete the image '{0}'?",
                ["ConfirmDeleteAllImages"] = "Delete All Images?",
                ["ConfirmDeleteAllImagesMessage"] = "Are you sure you want to delete all images? This action cannot be undone.",
                ["SelectImageFiles"] = "Select image files",
                ["UploadingImages"] = "Uploading images...",
                ["Success"] = "Success",
                ["Error"] = "Error", 
                ["Ok"] = "OK",
                ["Cancel"] = "Cancel",
                ["Delete"] = "Delete",
                
                ["DeletePrinter"] = "Are you sure you want to delete the image '{0}'?",
                ["FontSelectedLineColor"] = "Selected line colors:",     
                ["FontUnselectedLineColor"] = "Normal line colors:",     
                ["PreviewText"] = "Line Ex",                      
                ["QuickColors"] = "Quick Colors",
                ["Apply"] = "Apply",                               
                ["TextColor"] = "Text Color",                      
                ["BackgroundColor"] = "Background Color",              
                ["ColorPickerTitle"] = "Choose color destination", 

                ["FooterText"] = "<strong>©2025 belriTo.</strong> • All rights reserved."
            },

            // Español
            ["es"] = new Dictionary<string, string>
            {
                ["AppName"] = "ZendeNor",
                ["AppTitle"] = "{0} v{1}",
                ["UrlLabel"] = "Dirección:",
                ["FullscreenLabel"] = "Iniciar en pantalla completa:",
                ["XmlPrintersLabel"] = "Usar impresoras XML:",
                ["FullLoggingLabel"] = "Registro completo:",
                ["LanguageLabel"] = "Idioma:",
                ["ExitButton"] = "Salir de la aplicación",
                ["ResetButton"] = "Valores iniciales",
                ["ApplyButton"] = "Aplicar cambios",
                ["CancelButton"] = "Cancelar",
                ["DownloadButton"] = "Descargar WebView2",
                ["RestartNowButton"] = "Reiniciar Ahora",
                ["RestartLaterButton"] = "Más Tarde",
                ["DownloadWebView2"] = "Descargar WebView2",
                ["ExitApp"] = "Salir",
                ["ContinueAnyway"] = "Continuar De Todos Modos",
                ["ViewDetails"] = "Ver Detalles",
                ["ForceRevalidationButton"] = "Forzar Revalidación del Sistema",
                ["UrlPlaceholder"] = "Ingrese URL...",
                ["Ready"] = "Listo",
                ["LanguageChanged"] = "Idioma cambiado exitosamente",
                ["SettingsApplied"] = "Configuración aplicada exitosamente",
                ["SettingsReset"] = "Configuración restaurada",
                ["LoggingEnabledMessage"] = "Registro completo activado",
                ["LoggingDisabledMessage"] = "Solo errores en registro",
                ["EnterUrl"] = "Por favor ingrese una URL",
                ["InvalidUrl"] = "URL inválida",
                ["PrinterNotFound"] = "Impresora no encontrada",
                ["PrintSuccess"] = "Impresión enviada exitosamente",
                ["PrintError"] = "Error de impresión",
                ["XmlPrintersTooltip"] = "Habilita el soporte para impresoras XML (requiere reinicio)",

                ["WelcomeTitle"] = "¡Bienvenido a ZendeNor!",
                ["WelcomeSubtitle"] = "Navegador especializado para Peltetor4 con funciones avanzadas de impresión e integración",
                ["InstructionsTitle"] = "Primeros pasos:",
                ["Step1"] = "Haga clic en el botón de configuración <strong>⚙️</strong> en la esquina inferior izquierda",
                ["Step2"] = "Ingrese la dirección de su aplicación web en el campo URL",
                ["Step3"] = "Configure sus preferencias de idioma, pantalla completa y registros",
                ["Step4"] = "Haga clic en <strong>\"Aplicar cambios\"</strong> para navegar a su aplicación",

                ["ErrorTitle"] = "Error de Navegación",
                ["ErrorDefault"] = "No se pudo cargar la página solicitada.",
                ["ErrorPrefix"] = "Error al cargar:",
                ["ErrorInstructionsTitle"] = "Cómo resolver:",
                ["ErrorStep1"] = "Verifique su conexión a internet",
                ["ErrorStep2"] = "Confirme la dirección URL en configuración <strong>⚙️</strong>",
                ["ErrorStep3"] = "Verifique si el servidor de la aplicación es accesible",

                ["NavigationCancelled"] = "Navegación fue cancelada",
                ["NavigationTimeout"] = "Timeout de conexión - verifique si el servidor es accesible",
                ["NavigationFailure"] = "Error al cargar la página - verifique su conexión a internet y la URL",
                ["NavigationUnknownError"] = "Error de navegación desconocido",
                ["NavigationError"] = "Error de Navegación",
                ["NoNetworkConnection"] = "Sin conexión a internet. Verifique su conexión de red.",

                ["LoadingTitle"] = "Inicializando la aplicación, por favor espere...",
                ["LoadingSubtitle"] = "Puede tardar un poco más la primera vez que se ejecuta. Por favor, espere.",
                ["LoadingPage"] = "Cargando página...",

                ["RuntimeErrorTitle"] = "Error: La configuración de la aplicación falló o caducó.",
                ["RuntimeErrorBody"] = "Esta aplicación requiere 'WebView2 Runtime' para funcionar.\n\nPor favor, verifique su conexión a internet y reinicie la aplicación.\n\nSi el problema persiste, por favor instálelo manualmente.",
                ["ManualDownloadFallback"] = "Por favor, busque 'WebView2 Runtime' e instálelo desde el sitio web de Microsoft.",

                ["InitializationError"] = "Error al inicializar la aplicación. Por favor, reinicie.",

                ["RestartRequiredMessage"] = "La configuración de impresoras XML ha sido cambiada. Por favor reinicie la aplicación para aplicar los cambios.",
                ["RestartRequiredTitle"] = "Reinicio Requerido",
                ["RestartConfirmMessage"] = "Configuración de impresoras XML cambiada. ¿Desea reiniciar la aplicación ahora para aplicar los cambios?",
                ["RestartingTitle"] = "Reiniciando...",
                ["RestartingMessage"] = "Configuración de impresoras XML cambiada. La aplicación se reiniciará automáticamente para aplicar los cambios...",
                ["ManualRestartTitle"] = "Reinicio Manual Requerido",
                ["ManualRestartMessage"] = "No se puede reiniciar automáticamente. Por favor cierre y reinicie la aplicación manualmente para aplicar los cambios de impresoras XML.",
                ["RestartErrorMessage"] = "Error durante el reinicio de la aplicación. Por favor reinicie manualmente.",
                ["RestartInfo"] = "Por favor, reinicie la aplicación para aplicar los cambios.",

                ["ValidationTitle"] = "Validación del Sistema",
                ["ValidationFailed"] = "La aplicación no puede iniciar",
                ["ValidationWarning"] = "Advertencias del Sistema",
                ["ValidationPassed"] = "Sistema validado con éxito",
                ["ValidationSummary"] = "Validación: {0} errores, {1} advertencias",
                ["ResolveIssues"] = "Por favor, resuelva estos problemas y reinicie la aplicación.",

                ["NotFound"] = "No encontrado",
                ["CheckingSystem"] = "Verificando sistema...",
                ["CheckingWebView2"] = "Verificando WebView2 Runtime...",
                ["CheckingWindowsVersion"] = "Verificando versión de Windows...",
                ["CheckingMemory"] = "Verificando memoria disponible...",
                ["CheckingDiskSpace"] = "Verificando espacio en disco...",
                ["CheckingPermissions"] = "Verificando permisos...",
                ["CheckingAR6Bridge"] = "Verificando AR6Bridge.exe...",
                ["CheckingDotNetRuntime"] = "Verificando .NET Runtime...",
                ["CheckingGraphics"] = "Verificando aceleración gráfica...",
                ["CheckingWebViewData"] = "Verificando carpeta de datos WebView2...",

                ["WebView2NotInstalled"] = "Microsoft Edge WebView2 Runtime no está instalado.\n\nEste componente es necesario para que la aplicación funcione.\n\nDescargue e instale desde:\nhttps://developer.microsoft.com/en-us/Microsoft-edge/webview2/?form=MA13LH#download",
                ["WebView2Outdated"] = "WebView2 Runtime versión {0} está desactualizada. Considere actualizar.",
                ["WebView2NotFunctional"] = "WebView2 Runtime está instalado pero no puede inicializarse: {0}",
                ["WebView2TestFailed"] = "WebView2 Runtime instalado pero no funcional",
                ["WindowsVersionTooOld"] = "Windows {0} no es compatible. Se requiere Windows 10 versión 1809 o superior.",
                ["WindowsBuildTooOld"] = "Windows 10 compilación {0} es demasiado antigua. Se requiere compilación 17763 (versión 1809) o superior.",
                ["LowMemory"] = "Poca memoria disponible: {0} MB. La aplicación puede funcionar lentamente.",
                ["LowDiskSpace"] = "Poco espacio en disco: {0} MB disponible. La aplicación puede tener problemas al escribir registros.",
                ["NoWritePermissions"] = "No se puede escribir en el directorio de la aplicación. Los registros pueden no guardarse: {0}",
                ["AR6BridgeNotFound"] = "AR6Bridge.exe no encontrado. La impresión ActiveReports no estará disponible.",
                ["DotNetVersionOld"] = ".NET Runtime versión {0} puede ser antigua. Se recomienda .NET 8 o superior.",
                ["NoHardwareAcceleration"] = "Aceleración gráfica por hardware no disponible. La aplicación puede funcionar más lentamente.",
                ["WebViewUserDataFolderError"] = "Error al acceder a la carpeta de datos WebView2: {0}. La aplicación puede no funcionar correctamente.",

                // Force revalidation
                ["RevalidationTitle"] = "Revalidación",
                ["RevalidationMessage"] = "Caché de validación del sistema eliminada. La aplicación se revalidará en el próximo inicio.",
                ["RevalidationOK"] = "OK",
                ["RevalidationInfo"] = "Caché de validación borrada. La aplicación se revalidará en el próximo inicio.",
                ["ConfigSettings"] = "Configuración",
                ["PinLabel"] = "PIN de Seguridad:",
                ["PinPlaceholder"] = "Ingresar PIN (4-6 dígitos)",
                ["PinProtectionLabel"] = "Proteger configuración con PIN:",
                ["EnterPinTitle"] = "PIN Requerido",
                ["EnterPinMessage"] = "Ingrese el PIN para acceder a la configuración:",
                ["PinIncorrect"] = "PIN incorrecto. Intente nuevamente.",
                ["PinTooShort"] = "El PIN debe tener entre 4 y 6 dígitos.",
                ["PinSet"] = "PIN configurado exitosamente.",
                ["PinCleared"] = "Protección por PIN eliminada.",
                ["PinKeypadTitle"] = "Ingresar PIN",
                ["ShowCustomerScreenLabel"] = "Usar pantalla de cliente",
                ["CustomerScreenNumberLabel"] = "Pantalla de cliente",
                ["CustomerScreenTemplateLabel"] = "Modelo",
                ["CustomerScreenLinesLabel"] = "Número de líneas por columna",
                ["CustomerScreenEffectLabel"] = "Animación en pantalla de cliente",
                ["TemplateRightColumn"] = "1 Columna al lado derecho",
                ["TemplateLeftColumn"] = "1 Columna al lado izquierdo",
                ["TemplateTwoColumns"] = "2 Columnas",
                ["EffectVideo"] = "Video",
                ["EffectSlideshow"] = "Slideshow",
                ["CustomerScreenEffectLabel"] = "Animación en pantalla de cliente",
                ["MediaFolderLabel"] = "Carpeta imágenes/video",
                ["BrowseButton"] = "...",

                ["TabGeneral"] = "⚙️ General",
                ["TabCustomerScreen"] = "🖥️ Pantalla de Cliente",
                ["RC_Discount"] = "Descuento",
                ["RC_Total"] = "Total",
                ["RC_Tip"] = "Propina",
                ["RC_PartialTotal"] = "Parcial",
                ["RC_ToPay"] = "A pagar",
                ["RC_TotalPayed"] = "Total pagado",
                ["RC_Change"] = "Cambio",
                ["TestProduct1"] = "Coca-Cola 33cl",
                ["TestProduct2"] = "Hamburguesa Clásica",
                ["TestProduct3"] = "Papas Fritas", 
                ["TestProduct4"] = "Pizza Margherita",
                ["TestProduct5"] = "Ensalada César",
                ["ImageManagementTitle"] = "Administrar Imágenes",
                ["UploadImages"] = "Cargar Imágenes",
                ["RemoveAllImages"] = "Remover Todas",
                ["Close"] = "Cerrar",
                ["NoImagesUploaded"] = "No hay imágenes cargadas",
                ["ConfirmDelete"] = "Confirmar Eliminación",
                ["DeleteImage"] = "¿Está seguro de que desea remover la imagen '{0}'?",
                ["ConfirmDeleteAllImages"] = "¿Remover Todas las Imágenes?",
                ["ConfirmDeleteAllImagesMessage"] = "¿Está seguro de que desea remover todas las imágenes? Esta acción no se puede deshacer.",
                ["SelectImageFiles"] = "Seleccionar archivos de imagen",
                ["UploadingImages"] = "Cargando imágenes...",
                ["Success"] = "Éxito",
                ["Error"] = "Error", 
                ["Ok"] = "OK",
                ["Cancel"] = "Cancelar",
                ["Delete"] = "Eliminar",
                ["DeletePrinter"] = "¿Está seguro de que desea eliminar la imagen '{0}'?",
                ["FontSelectedLineColor"] = "Colores de la línea seleccionada:",
                ["FontUnselectedLineColor"] = "Colores de la línea normal:",
                ["PreviewText"] = "Línea Ej",
                ["QuickColors"] = "Colores Rápidos", 
                ["Apply"] = "Aplicar", 
                ["TextColor"] = "Color del Texto",
                ["BackgroundColor"] = "Color de Fondo",
                ["ColorPickerTitle"] = "Elija el destino del color",

              
                ["FooterText"] = "<strong>©2025 belriTo.</strong> • Todos los derechos reservados."
            }
        };

        /// <summary>
        /// Resolves a text id in three steps: the requested language, then "pt", then the id
        /// itself. For example, ("Ready", "en") gives "Ready" from the English table; ("Ready",
        /// "fr") finds no "fr" table and gives "Pronto" from "pt"; ("Foo", "en") finds "Foo"
        /// nowhere and returns "Foo". Omitting languageCode uses "pt", so the first and second
        /// steps then look in the same table. A new id should therefore exist at least in "pt";
        /// otherwise users of any language see the bare id.
        /// </summary>
        public static string GetText(string key, string languageCode = "pt")
        {
            // The try exists for inputs that make Dictionary throw, chiefly a null language code
            // or null id. ContainsKey raises ArgumentNullException for those, and the catch below
            // turns that into returning the id instead of letting the exception reach UI code.
            try
            {
                // Both tests must pass before indexing, and && short-circuits, so the inner
                // ContainsKey runs only when the language table exists. Matching is exact and
                // case-sensitive. "EN" or "en-US" will not find the "en" table, and "ready" will
                // not find "Ready"; both cases drop to the "pt" fallback below.
                if (_translations.ContainsKey(languageCode) && _translations[languageCode].ContainsKey(key))
                {
                    // Returns the stored template unformatted. For example, ("ValidationSummary",
                    // "en") yields "Validation: {0} errors, {1} warnings" with the placeholders
                    // intact. If AddTranslation stored a null value for this id, null is returned
                    // here.
                    return _translations[languageCode][key];
                }
                // The fallback consults only "pt", not "en". An id missing from the Spanish table
                // but present in English still comes back in Portuguese. The class only adds or
                // overwrites entries and never removes a language, so the "pt" table set in the
                // initializer is still there for this lookup. When "pt" also lacks the id, the id
                // itself is returned, for example ("Foo", "es") gives "Foo".
                return _translations["pt"].ContainsKey(key) ? _translations["pt"][key] : key;
            }
            catch
            {
                // Reached when a lookup throws. A null languageCode makes the outer ContainsKey
                // throw, so the id is returned unchanged. A null id makes the inner ContainsKey
                // throw and returns null, because key itself is null.
                return key;
            }
        }

        /// <summary>
        /// Adds or replaces one string at run time in the shared table, so later GetText calls see
        /// it immediately. A language code not yet present becomes a new language with just this
        /// entry. Lookups of its other ids then fall back to "pt" through GetText, and the code
        /// starts to appear in GetSupportedLanguages and IsLanguageSupported. Nothing is returned,
        /// so the caller cannot tell whether the write happened.
        /// </summary>
        public static void AddTranslation(string languageCode, string key, string value)
        {
            // Any exception is swallowed by the empty catch below. A null language code or null id
            // makes Dictionary throw ArgumentNullException, so the call simply stores nothing and
            // the table is left as it was.
            try
            {
                // The language table is created on demand so the assignment below always has a
                // dictionary to write into. For example, AddTranslation("fr", "Ready", "Prêt")
                // creates "fr" holding only "Ready". GetText("Ready", "fr") then returns "Prêt",
                // while GetText("Close", "fr") still returns "Fechar" from "pt".
                if (!_translations.ContainsKey(languageCode))
                {
                    // The new inner dictionary uses the default case-sensitive comparer, like the
                    // built-in languages, so ids must match their exact spelling.
                    _translations[languageCode] = new Dictionary<string, string>();
                }
                // Indexer assignment overwrites an existing id instead of throwing, so repeated
                // calls keep the last value. Writing into "pt" also changes what every other
                // language shows for ids it lacks, because GetText falls back to that table.
                // Dictionary accepts a null value, and GetText then returns null for that id in
                // that language instead of falling back.
                _translations[languageCode][key] = value;
            }
            catch
            {
                // Ignorar erros
            }
        }

        /// <summary>
        /// Lists every language code currently in the table: the three from the initializer plus
        /// any created by AddTranslation. Dictionary does not specify the order of its keys, so
        /// callers should not rely on it for display order.
        /// </summary>
        public static IEnumerable<string> GetSupportedLanguages()
        {
            // Dictionary.Keys is a live view of the table, not a snapshot. A language added later
            // by AddTranslation appears in it. Adding a new language while this sequence is being
            // enumerated makes the enumerator throw InvalidOperationException.
            return _translations.Keys;
        }

        /// <summary>
        /// True only when a table exists for exactly this code. The check is case-sensitive, so
        /// "pt" is supported but "PT" is not. A language created by AddTranslation counts as
        /// supported even if it holds a single entry.
        /// </summary>
        public static bool IsLanguageSupported(string languageCode)
        {
            // There is no try/catch here, unlike GetText and AddTranslation. A null languageCode
            // therefore reaches the caller as the ArgumentNullException that Dictionary raises,
            // rather than producing false.
            return _translations.ContainsKey(languageCode);
        }
    }
}
