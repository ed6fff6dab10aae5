@python "%~dp0seccav" %*
