@rem Stand-in installer served by stubs/update-feed: it installs nothing.
@echo BBoundry stand-in installer: nothing is installed. This only shows that the update check found, downloaded and started it.
@pause
