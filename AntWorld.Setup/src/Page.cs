namespace AntWorld.Setup;

/// The installer's screens. An enum of its own here, so it does not collide with System.Windows.Controls.Page.
internal enum Page { Splash, Welcome, Home, Installing, Complete, Error, Running }
