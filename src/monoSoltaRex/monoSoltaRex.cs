using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using monoSoltaRex.Screens;
using System.Threading;
using Microsoft.Win32;
namespace monoSoltaRex {
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class monoSoltaRex : Game {
        /// <summary>
        /// The numbers in the comments follow declaration order; goToScreenState and the Update and
        /// Draw switches depend on these names, so a new state needs a case in all three places.
        /// </summary>
        public enum ScreenState {
            closed               //0 Not showing anything. Used for leaving memory clean before close
            ,connectingManager    //1 Showing status and waiting
            ,configuration        //2 Requesting basic configuration
            ,userAuthentication   //3 Requesting user and password
            ,desktopSelection     //4 User selecting a desktop
            ,connectingGuest      //5 Showing current status
            ,main                 //6 Showing the remote desktop
            ,menuOnMain           //7 Showing menu on top of the remote desktop
            ,exiting              //8 Showing information about exiting while gracefuly logout from the Manager
        };
        public GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        //Fonts used by the client. They are globally accesible to speed up the program.
        //The client is left with a very little memory consumption so these fonts are loaded only once.
        public static SpriteFont FontHelpText;
        public static SpriteFont FontBottomLine;
        public static SpriteFont FontInput;        
        public static SpriteFont FontNotification;
        public static SpriteFont FontShutdownNotification;
        public static SpriteFont FontButton;
        public static SpriteFont FontButtonSmall;
        //Public variaables for some elements that are created once and then
        //reused every time that is needed. Again, this is to save memory
        public static Texture2D BlackTex;
        public static Texture2D WhiteTex;
        public static Texture2D SelectedItemTex;
        //Screens
        private ViewerScreen viewerScreen;
        private ConnectingGuestScreen connectingGuestScreen;
        private ConnectingManagerScreen connectingManagerScreen;
        private UserAuthenticationScreen userAuthenticationScreen;
        private DesktopSelectionScreen desktopSelectionScreen;
        private ConfigurationScreen configurationScreen;
        private ExitScreen exitScreen;
        private bool isLocalSessionLocked;
        /// <summary>
        /// Starts at closed so the first goToScreenState has nothing to leave.
        /// </summary>
        private ScreenState currentScreen = ScreenState.closed;
        //Program Mode
        private ProgramModeType ProgramMode;
        public authenticationType AuthMode;
        //Window title
        private String WindowTitleStr;
        /// <summary>
        /// Setting the title also forwards it to the viewer screen, so it must not be set before
        /// the constructor has created viewerScreen. Null or empty shows only the bare name.
        /// </summary>
        public String WindowTitle{
            private get {return WindowTitleStr;}
            set{
                WindowTitleStr = value;
                if (String.IsNullOrEmpty(value))
                    Window.Title = "soltaRex";
                else
                    Window.Title = "soltaRex - "+value;
                viewerScreen.SetTitle(value);
            }
        }

        private void HandleSystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                isLocalSessionLocked = true;
                Program.log.DebugFormat("Local OS session has been locked");
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                isLocalSessionLocked = false;
                Program.log.DebugFormat("Local OS session has been unlocked");
            }
        }

        public string UserName = "";
        public string UserPassword = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public monoSoltaRex() {
            try
            {
                // Probe device built only to see whether hardware acceleration works; it is
                // disposed at once. If creation throws, the driver type is switched before the
                // real GraphicsDeviceManager exists, so the game's device uses the software
                // renderer.
                using (GraphicsDevice testDevice = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.Reach, new PresentationParameters())) { }
            }
            catch (Exception ex)
            {
                Program.log.WarnFormat("monoSoltaRex(): Could not initialize GraphicsDevice with Hardware acceleration (graphics card or driver are not capable). Using software renderer. This can result in poor performance.");
                // Must be set before the GraphicsDeviceManager is created below, or the hardware
                // driver would still be picked. A second failure is only logged: the real device
                // is made later by the GraphicsDeviceManager.
                GraphicsAdapter.UseDriverType = GraphicsAdapter.DriverType.FastSoftware;
                try
                {
                    using (GraphicsDevice testDevice = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.Reach, new PresentationParameters())) { }
                }
                catch (Exception ex2)
                {
                    Program.log.DebugFormat("monoSoltaRex(): software renderer probe failed: {0}", ex2.Message);
                }
            }
			// All screens take this Game in their constructors, so the manager and content root
			// are set up first.
			graphics = new GraphicsDeviceManager (this);
            Content.RootDirectory = "Content";
            
            viewerScreen = new ViewerScreen(this);
            connectingGuestScreen = new ConnectingGuestScreen(this, FormScreen.BaseDesignType.BlueBase);
            connectingManagerScreen = new ConnectingManagerScreen(this, FormScreen.BaseDesignType.BlueBase);
            userAuthenticationScreen = new UserAuthenticationScreen(this, FormScreen.BaseDesignType.WhiteBase);
            desktopSelectionScreen = new DesktopSelectionScreen(this, FormScreen.BaseDesignType.WhiteBase);
            configurationScreen = new ConfigurationScreen(this, FormScreen.BaseDesignType.WhiteBase);
            exitScreen = new ExitScreen(this, FormScreen.BaseDesignType.BlueBase);
            graphics.PreferredBackBufferWidth = 800;
            graphics.PreferredBackBufferHeight = 600;

            // Static SystemEvents handler, never detached in this class; it holds a reference to
            // this object for the life of the process. The event is raised on a system thread, so
            // isLocalSessionLocked is written off the game thread. It exists on Windows only.
            if (OperatingSystem.IsWindows())
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(HandleSystemEvents_SessionSwitch);
        }

        /// <summary>
        /// Configures the viewer screen
        /// </summary>
        public void configureViewer(bool pIsFullscreen, bool pShowFPS, DesktopSecurityConfiguration secConf) {
            viewerScreen.configureScreen(pIsFullscreen, pShowFPS);
            viewerScreen.configureRestrictions(secConf);
        }

        /// <summary>
        /// Use this for toggling fullscreen mode
        /// </summary>
        public void setFullScreen(bool pIsFullscreen) {
            viewerScreen.setFullScreen(pIsFullscreen);
        }

        /// <summary>
        /// Configures the Spice credentials for the guest connection
        /// </summary>
        public void configureGuestConnection(SpiceConnectionParameters p) {
            connectingGuestScreen.setConnectionParameters(p);
        }
        /// <summary>
        /// Configures the main viewer application with security restrictions
        /// </summary>
        public void configureSecurityGuestConnection(DesktopSecurityConfiguration d) {
            // Restrictions from the global config are merged first, then the desktop's own, into a
            // new object so neither source is changed.
            DesktopSecurityConfiguration r = new DesktopSecurityConfiguration();
            r.addRestrictions(Global.securityConfig);
            r.addRestrictions(d);
            viewerScreen.configureRestrictions(r);
        }
        public void setProgramMode(ProgramModeType mode) {
            ProgramMode = mode;
        }
        public ProgramModeType getProgramMode() {
            return ProgramMode;
        }

        public void setParameterCredentials(string flexUser, string flexPassword) {
            userAuthenticationScreen.setParameterCredentials(flexUser, flexPassword);
        }
        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize() {
            //First initialize the viewer screen because it is needed for showing the Graphics Card problems
            viewerScreen.Initialize();
            //Read config. All other screens starts with this config data
            Global.ReadConfigFromFile();

            // Any mode not listed leaves currentScreen at closed, so Update would log and sleep on
            // every frame.
            switch (ProgramMode) {
                case ProgramModeType.soltaRex:
                    if (Global.CheckConfig())
                        goToScreenState(ScreenState.connectingManager);
                    else {
                        goToScreenState(ScreenState.configuration);
                        // Set after the state change, since entering the screen may reset its
                        // message.
                        configurationScreen.setErrorMessage(global::monoSoltaRex.Resources.Strings.err_enter_valid_config);
                    }
                    break;
                case ProgramModeType.spiceClient:
                    goToScreenState(ScreenState.connectingGuest);
                    break;
                case ProgramModeType.config:
                    goToScreenState(ScreenState.configuration);
                    break;
            }
            // base.Initialize calls LoadContent, so the screens' content loads after the first
            // screen has already been entered.
            base.Initialize();

            //Initialize Spice support
            SpiceGlue.SpiceGlibGlueInitializeGlue();
          
            //Share printer at first
            foreach (string printer in Global.sharedPrintersInConfigFile)
            {
                // Needs the Spice glue initialised on the line before.
                SpiceGlue.sharePrinter(printer);
            }

            //initializes file upload service
            try{
            // The plugin is optional; any failure to load it only turns the upload service off.
            PluggableFileUpload.assembly = System.Reflection.Assembly.LoadFrom("UploadFiles.dll");
             PluggableFileUpload.useFileUploadService = true;
            }
            catch(Exception e) {
             PluggableFileUpload.useFileUploadService = false;
             // The exception is passed as a format argument with no placeholder, so its text does
             // not appear in the log.
             Program.log.DebugFormat("FUPL: UploadFiles.dll not found. Will not use Upload Service", e);
             
            }
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent() {

            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            //Load fonts in all screens
            if (FontBottomLine == null) FontBottomLine = Content.Load<SpriteFont>("fonts/BottomLine");
            // Fonts and textures are static and loaded only when still null, so a second
            // LoadContent or a second instance reuses them.
            if (FontButton == null) FontButton = Content.Load<SpriteFont>("fonts/Button");
            if (FontButtonSmall == null) FontButtonSmall = Content.Load<SpriteFont>("fonts/ButtonSmall");
            if (FontInput == null) FontInput = Content.Load<SpriteFont>("fonts/Input");
            if (FontNotification == null) FontNotification = Content.Load<SpriteFont>("fonts/Notification");
            if (FontShutdownNotification == null) FontShutdownNotification = Content.Load<SpriteFont>("fonts/ShutdownNotification");
            if (FontHelpText == null) FontHelpText = Content.Load<SpriteFont>("fonts/HelpText");
            //Create some simple 1x1 textures
            if (BlackTex==null) { BlackTex = new Texture2D(GraphicsDevice, 1, 1, false, SurfaceFormat.Color); Color[] colorData = { Color.Black }; BlackTex.SetData(colorData); }
            if (WhiteTex==null) { WhiteTex = new Texture2D(GraphicsDevice, 1, 1, false, SurfaceFormat.Color); Color[] colorData = { Color.White }; WhiteTex.SetData(colorData); }
            // Light blue-grey 1x1 texture used for highlighting the selected item.
            if (SelectedItemTex == null) { SelectedItemTex = new Texture2D(GraphicsDevice, 1, 1, false, SurfaceFormat.Color); Color[] colorData = { new Color(204, 220, 226) }; SelectedItemTex.SetData(colorData); };

            viewerScreen.LoadContent(Content);
            connectingGuestScreen.LoadContent(Content);
            exitScreen.LoadContent(Content);
            // The spiceClient mode never shows the manager, login, desktop or config screens, so
            // their content is skipped. Switching to those screens in that mode would find them
            // unloaded.
            if (ProgramMode == ProgramModeType.soltaRex || ProgramMode == ProgramModeType.config) {
                connectingManagerScreen.LoadContent(Content);
                userAuthenticationScreen.LoadContent(Content);
                desktopSelectionScreen.LoadContent(Content);
                configurationScreen.LoadContent(Content);
            }
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent() 
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime) {
            // Only the active screen is updated; main and menuOnMain share the viewer screen,
            // which tells them apart through setActivatedMenu.
            switch (currentScreen) {
                case ScreenState.connectingGuest:       //Screen for connecting virt-viewer          
                    connectingGuestScreen.Update(gameTime);
                    break;
                case ScreenState.main:
                    viewerScreen.Update(gameTime);
                    break;
                case ScreenState.menuOnMain:
                    viewerScreen.Update(gameTime);
                    break;
                case ScreenState.connectingManager:
                    connectingManagerScreen.Update(gameTime);
                    break;
                case ScreenState.userAuthentication:
                    userAuthenticationScreen.Update(gameTime);
                    break;
                case ScreenState.desktopSelection:
                    desktopSelectionScreen.Update(gameTime);
                    break;
                case ScreenState.configuration:       //Configuration Screen
                    configurationScreen.Update(gameTime);
                    break;
                case ScreenState.exiting:
                    exitScreen.Update(gameTime);
                    break;
                default:
                    Program.log.DebugFormat("Update state {0} not implemented. Sleeping", currentScreen);
                    // Unknown or closed state: the loop is slowed to one pass every five seconds
                    // rather than spinning.
                    System.Threading.Thread.Sleep(5000);
                    break;
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime) {
            // While the local OS session is locked nothing is drawn, Begin/End included; base.Draw
            // still runs.
            if (!isLocalSessionLocked)
            {
                GraphicsDevice.Clear(Color.CornflowerBlue);
                spriteBatch.Begin();

                switch (currentScreen)
                {
                    case ScreenState.connectingGuest:
                        connectingGuestScreen.Draw(spriteBatch, gameTime);
                        break;
                    case ScreenState.main:
                        viewerScreen.Draw(spriteBatch, gameTime);
                        break;
                    case ScreenState.menuOnMain:
                        viewerScreen.Draw(spriteBatch, gameTime);
                        break;
                    case ScreenState.connectingManager:
                        connectingManagerScreen.Draw(spriteBatch, gameTime);
                        break;
                    case ScreenState.userAuthentication:
                        userAuthenticationScreen.Draw(spriteBatch, gameTime);
                        break;
                    case ScreenState.desktopSelection:
                        desktopSelectionScreen.Draw(spriteBatch, gameTime);
                        break;
                    case ScreenState.configuration:       //Configuration Screen
                        configurationScreen.Draw(spriteBatch, gameTime);
                        break;
                    case ScreenState.exiting:       //Warning abour disconnect when pressing close
                        exitScreen.Draw(spriteBatch, gameTime);
                        break;
                    default:
                        Program.log.ErrorFormat("Draw state {0} not implemented", currentScreen);
                        break;
                }

                spriteBatch.End();
            }

            base.Draw(gameTime);
        }

        //When closing the window
        protected override void EndRun() {
            Program.log.DebugFormat("monoSoltaRex.EndRun()");
            try {
                // A failed save is logged and ignored so shutdown goes on.
                Global.SaveConfigToFile();
            }
            catch (Exception ex) {
                Program.log.Error(ex);
            }
            // Entering closed asks the application to exit and may end the process through
            // Environment.Exit, so the settings are saved first.
            goToScreenState(ScreenState.closed);
        }

        /// <summary>
        /// Use this to change the current screen to other screen
        /// </summary>
        public void goToScreenState(ScreenState newState) {
            Program.log.DebugFormat("monoSoltaRex.goToScreen({0})", newState);
            //Notify the screen that we're leaving it
            switch(currentScreen) {
                case ScreenState.connectingGuest:
                    connectingGuestScreen.leaveScreen();
                    break;
                case ScreenState.main:
                case ScreenState.menuOnMain:
                    // Moving between main and menuOnMain keeps the viewer open; only leaving both
                    // states calls leaveScreen.
                    if (newState != ScreenState.main && newState != ScreenState.menuOnMain)
                        viewerScreen.leaveScreen();
                    break;
                case ScreenState.connectingManager:
                    connectingManagerScreen.leaveScreen();
                    break;
                case ScreenState.userAuthentication:
                    userAuthenticationScreen.leaveScreen();
                    break;
                case ScreenState.desktopSelection:
                    desktopSelectionScreen.leaveScreen();
                    break;
                case ScreenState.configuration:
                    configurationScreen.leaveScreen();
                    break;
                case ScreenState.exiting:
                    exitScreen.leaveScreen();
                    break;
                case ScreenState.closed:
                    break;
                default:
                    // Logs newState although it is currentScreen whose leave handling is missing.
                    Program.log.ErrorFormat("goToScreen({0} leave state not implemented)", newState);
                    break;
            }
            //Now the new screen should be shown
            ScreenState oldState = currentScreen;
            // The state is switched before enterScreen, so a screen that calls goToScreenState
            // from inside enterScreen has its own change kept.
            currentScreen = newState;
            switch (newState) {
                case ScreenState.closed:
                    // With a WinForms message loop running, exit through it; otherwise the process
                    // is ended with exit code 0, as this is a normal close.
                    if (System.Windows.Forms.Application.MessageLoop)
                        System.Windows.Forms.Application.Exit();
                    else
                        System.Environment.Exit(0);
                    break;
                case ScreenState.connectingGuest:
                    connectingGuestScreen.enterScreen();
                    break;
                case ScreenState.main:
                    // The menu flag is always set, but enterScreen runs only when arriving from
                    // outside the viewer pair.
                    viewerScreen.setActivatedMenu(false);
                    if (oldState!= ScreenState.main && oldState!= ScreenState.menuOnMain)
                        viewerScreen.enterScreen();
                    break;
                case ScreenState.menuOnMain:
                    viewerScreen.setActivatedMenu(true);
                    if (oldState != ScreenState.main && oldState != ScreenState.menuOnMain)
                        viewerScreen.enterScreen();
                    break;
                case ScreenState.connectingManager:
                    connectingManagerScreen.enterScreen();
                    break;
                case ScreenState.userAuthentication:
                    userAuthenticationScreen.enterScreen();
                    break;
                case ScreenState.desktopSelection:
                    desktopSelectionScreen.enterScreen();
                    break;
                case ScreenState.configuration:
                    configurationScreen.enterScreen();
                    break;
                case ScreenState.exiting:
                    exitScreen.enterScreen();
                    break;
                default:
                    Program.log.ErrorFormat("goToScreen({0} enter state not implemented)", newState);
                    break;
            }
        }

        /// <summary>
        /// Sets the desktop list to the desktopListScreen
        /// </summary>
        /// <param name="d">The array containing desktop elements</param>
        public void setDesktopList(Desktop[] d) {
            desktopSelectionScreen.setDesktopList(d);
        }

        /// <summary>
        /// Executed when the program is exiting
        /// </summary>
        protected override void OnExiting(object sender, EventArgs args) {
            Program.log.Warn("soltaRex Exiting");
            // Flag set before base handling so code that checks it during shutdown sees the exit.
            Global.programExiting = true;
            base.OnExiting(sender, args);
        }

    }
}
