@echo off
rem Abre el puerto 7600 TCP y UDP del Servidor de PuenteLAN en el Firewall de Windows.
rem Ejecutar como administrador (clic derecho > Ejecutar como administrador).
netsh advfirewall firewall delete rule name="PuenteLAN Servidor" >nul 2>&1
netsh advfirewall firewall add rule name="PuenteLAN Servidor" dir=in action=allow protocol=TCP localport=7600
netsh advfirewall firewall add rule name="PuenteLAN Servidor" dir=in action=allow protocol=UDP localport=7600
pause
