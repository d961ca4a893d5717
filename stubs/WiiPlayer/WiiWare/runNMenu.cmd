rem Stand-in for the Wii player package's runNMenu.cmd
