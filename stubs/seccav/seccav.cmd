@rem Stand-in for the SECCAV downloader (see the script seccav beside it).
@python "%~dp0seccav" %*
