/*
 * Holds the remote-support agreement and privacy notice as fixed English and French strings, and
 * builds the version shown to the user. Each language has two constants: the main agreement and,
 * separately, its bug-report part. Text picks the main body for the current UI language and
 * inserts the matching bug-report part at the @@PART_E@@ marker. BugTerms returns that part on its
 * own, for callers that need only those terms. Both properties read Localization.IsFrench on every
 * access, so nothing is cached and a language switch shows on the next read. The two languages
 * must be edited together, since nothing here checks that they match.
 */
namespace AppUpdater;

/// <summary>
/// The remote-support agreement and privacy notice, full text in English and
/// French.
///
/// IMPORTANT - DRAFT, NOT LEGAL ADVICE.  This text has NOT been reviewed by a
/// lawyer.  It must be reviewed (Switzerland revDSG / nFADP, EU GDPR, and US
/// CFAA / state computer-access law) before a technical user is asked to rely
/// on it.  The structure below is what the document needs: a statement that
/// App Updater itself already keeps logs and crash reports, what Remote Support
/// adds (Part D), the lawful basis and consent, how to withdraw, and data
/// retention.
/// </summary>
public static class SupportEula
{
    public const string En =
        "OBBETEC APP UPDATER — AGREEMENT AND PRIVACY NOTICE (DRAFT, pending legal review)\n\n" +
        "Last updated: 2026-10-25.  Responsible person (\"Operator\"): Obbetec.\nThis text has not been reviewed by a lawyer yet and is not legal advice.\n\n" +
        "PART A. WHAT APP UPDATER DOES ON THIS COMPUTER (ALWAYS ON, NO SETUP NEEDED)\n\n" +
        "App Updater is the tool that installs and updates the Obbetec applications. Without any\n" +
        "remote-support setting, it does the following:\n" +
        "  A1. Installs, updates, rolls back, verifies and removes Obbetec applications, using releases from\n" +
        "      your NAS or from the Obbetec releases on GitHub (a stored access token is used to read them;\n" +
        "      nothing is uploaded to GitHub). It also updates itself.\n" +
        "  A2. Reads a list of allowed applications (entitlements.txt) and version pins stored on your NAS, and\n" +
        "      installs or removes applications on this computer to match. Removed applications go to the\n" +
        "      Recycle Bin.\n" +
        "  A3. About every 15 minutes, writes a status file to your NAS (computer name, application names,\n" +
        "      versions and install paths) and copies each installed Obbetec application's program files\n" +
        "      (up to 30 MB each) to your NAS, so a copy exists on your own storage.\n" +
        "  A4. Homelab Link and the MCP keeper: on computers set up for them, App Updater runs a Obbetec\n" +
        "      helper program taken from your NAS, can link Claude Code to the Obbetec MCP server using a\n" +
        "      pairing code, checks that the MCP server is running, and on the host computer can restart it.\n" +
        "  A5. If a NAS login is saved on this computer, App Updater can start Tailscale and connect the NAS\n" +
        "      drive using that login. The login is stored in Windows Credential Manager.\n" +
        "  A6. After installing or updating Remote Desktop, App Updater asks Windows (administrator approval\n" +
        "      required) to open the Remote Desktop inbound firewall port.\n" +
        "  A7. Deletes bug reports (Part E) 30 days after their last activity: on this computer and in this\n" +
        "      computer's folder on your NAS and, on the administrator's computer, in every computer's folder.\n" +
        "Nothing in Part A is sent to Obbetec or to any company. It stays on this computer, your NAS and your\n" +
        "private network.\n\n" +
        "PART B. LOGS AND CRASH REPORTS (ALWAYS ON, FOR BUG REPORTS ONLY)\n\n" +
        "Obbetec applications write log files, and App Updater collects them: at start-up, shortly after\n" +
        "the window opens, and when an administrator presses \"Collect logs\" in the Remote PCs window. It keeps only the most recent part of each log\n" +
        "(about the last 256 KB per application), masks values that look like secrets, and copies the result\n" +
        "to your NAS. Crash reports are sent the same way. This is on all the time and is used ONLY to find and\n" +
        "fix bugs. It is not used for advertising, profiling or anything else, is not sold, and is not shared\n" +
        "with third parties. Logs are kept for 14 days and then deleted.\n\n" +
        "PART C. PRIVACY AND DATA\n\n" +
        "  C1. What is handled: application names, versions, install paths and install state; this computer's\n" +
        "      name and network (including Tailscale) address; masked log excerpts and crash reports; and,\n" +
        "      only during an approved remote-support diagnose, a hardware and Windows summary (processor,\n" +
        "      graphics card, Windows build, disks); and, only if you press Send in \"Report a bug\" (Part E), the\n" +
        "      text, pictures and videos you attach, the app you name, and the App Updater and Windows versions.\n" +
        "  C2. Where it is kept: on this computer, on your own NAS, and on the Operator's computer. Nothing is\n" +
        "      uploaded to GitHub or to any other third party; GitHub is only used to download releases. The one\n" +
        "      exception is a bug report you choose to send: the Operator has it read by an AI assistant (Part E4),\n" +
        "      so its content can be processed by that AI provider.\n" +
        "  C3. How long: logs for 14 days; bug reports for 30 days after their last activity; other data until\n" +
        "      you ask for it to be deleted or you remove App Updater and the NAS folders.\n" +
        "  C4. Your rights: you may ask what is held about this computer, ask for it to be corrected or deleted,\n" +
        "      and object to it, at no cost and without giving a reason. Ask Obbetec through the person\n" +
        "      who runs your network and installed App Updater.\n" +
        "  C5. Screen contents seen during an approved remote-support session are transient and are not\n" +
        "      recorded by App Updater.\n" +
        "  C6. Legal basis (revDSG/nFADP, GDPR): running the software you installed, keeping it working and fixing\n" +
        "      bugs (legitimate interest), and your consent for remote support (Part D) and for the bug reports\n" +
        "      you send (Part E).\n\n" +
        "PART D. REMOTE SUPPORT (OFF UNTIL YOU TURN IT ON)\n\n" +
        "D1. WHAT THIS IS\n" +
        "    With remote support turned on, the Operator can help maintain the Obbetec applications on\n" +
        "    this computer from the Operator's own computer, over your private network or Tailscale. It\n" +
        "    applies only if you press \"Turn on remote support\"; it is off until you do.\n" +
        "\n" +
        "D2. WHAT YOU ALLOW\n" +
        "    With remote support on, the Operator may, over the network, using signed requests:\n" +
        "    (a) read App Updater's own status and diagnostic logs on this computer;\n" +
        "    (b) install, update, reinstall, verify or remove Obbetec applications on this computer;\n" +
        "    (c) view and control this computer's screen — but ONLY for a session you individually approve,\n" +
        "        by clicking \"Allow\" on this computer, each time it is requested. A visible banner is shown\n" +
        "        while anyone is viewing, and you can end the session at any moment.\n" +
        "\n" +
        "D3. WHAT IS NOT ALLOWED\n" +
        "    Through the remote-support channel the Operator will not: open, read, copy or exfiltrate your\n" +
        "    personal files; capture your passwords or payment details; access this computer without the\n" +
        "    on-screen banner; or run arbitrary commands. The channel accepts only a fixed list of actions,\n" +
        "    and screen access is limited to sessions you approve one by one.\n" +
        "\n" +
        "D4. LEGAL BASIS AND AUTHORIZATION\n" +
        "    Your acceptance is your freely given, specific and informed consent, and your express\n" +
        "    authorization to access this computer for the purposes in D2 (revDSG/nFADP, GDPR Art. 6(1)(a),\n" +
        "    and US CFAA). You may revoke it at any time (D5), after which further access under D2 is not\n" +
        "    authorized.\n" +
        "\n" +
        "D5. HOW TO WITHDRAW\n" +
        "    Turn remote support off in App Updater's Settings. This stops new support reports and blocks all\n" +
        "    signed remote-support requests immediately. It does NOT switch off Parts A to C, which are part of\n" +
        "    how App Updater works. To stop those, uninstall App Updater and disconnect it from your NAS.\n" +
        "    Withdrawal does not affect support already carried out with your consent.\n" +
        "\n@@PART_E@@\n" +
        "\n" +
        "GENERAL\n\n" +
        "G1. NO WARRANTY; LIABILITY. App Updater, remote support and bug reporting are provided \"as is\", without warranty\n" +
        "    of any kind. To the extent permitted by law, the Operator is not liable for indirect or\n" +
        "    consequential loss. Nothing in this agreement limits liability for damage caused by intent or\n" +
        "    gross negligence, or any liability that cannot be excluded by law.\n\n" +
        "G2. CHANGES. If this text changes materially, App Updater will ask you to accept the new version\n" +
        "    before remote support continues. Part E is accepted together with this agreement and asked again\n" +
        "    only when this agreement or Part E changes; until it is accepted, \"Report a bug\" stays closed.\n\n" +
        "G3. GOVERNING LAW. This agreement is governed by the substantive law of Switzerland, with the courts\n" +
        "    at the Operator's domicile competent, unless mandatory consumer-protection law of your own place\n" +
        "    of residence gives you a different competent court or applicable law.\n\n" +
        "Parts A to C describe what App Updater already does. By clicking \"Turn on remote support and accept\nPart E\" you confirm that you are the user of this computer (or are authorized to consent for it), that\nyou have read this text, and that you accept Part D (remote support) and Part E (report a bug). In the\nreport-a-bug window, \"I agree\" accepts Part E only, not remote support. You are asked again only when\nthis agreement or Part E changes; until Part E is accepted, \"Report a bug\" stays closed and everything\nelse keeps working.";

    public const string Fr =
        "OBBETEC APP UPDATER — CONTRAT ET AVIS DE CONFIDENTIALITÉ (PROJET, en attente de révision juridique)\n\n" +
        "Dernière mise à jour : 2026-10-25.  Personne responsable (« l'Exploitant ») : Obbetec.\nCe texte n'a pas encore été révisé par un juriste et ne constitue pas un avis juridique.\n\n" +
        "PARTIE A. CE QU'APP UPDATER FAIT SUR CET ORDINATEUR (TOUJOURS ACTIF, SANS RÉGLAGE)\n\n" +
        "App Updater est l'outil qui installe et met à jour les applications Obbetec. Sans aucun réglage\n" +
        "d'assistance à distance, il fait ce qui suit :\n" +
        "  A1. Il installe, met à jour, rétablit, vérifie et supprime des applications Obbetec, à partir des\n" +
        "      versions de votre NAS ou des versions Obbetec sur GitHub (un jeton d'accès enregistré sert à\n" +
        "      les lire ; rien n'est envoyé vers GitHub). Il se met aussi à jour lui-même.\n" +
        "  A2. Il lit une liste d'applications autorisées (entitlements.txt) et des versions imposées stockées\n" +
        "      sur votre NAS, et installe ou supprime des applications sur cet ordinateur en conséquence. Les\n" +
        "      applications supprimées vont dans la Corbeille.\n" +
        "  A3. Environ toutes les 15 minutes, il écrit un fichier d'état sur votre NAS (nom de l'ordinateur,\n" +
        "      noms des applications, versions et chemins d'installation) et copie sur votre NAS les fichiers\n" +
        "      de chaque application Obbetec installée (jusqu'à 30 Mo chacune), afin qu'une copie existe\n" +
        "      sur votre propre stockage.\n" +
        "  A4. Homelab Link et le gardien MCP : sur les ordinateurs configurés pour cela, App Updater exécute\n" +
        "      un programme auxiliaire Obbetec pris sur votre NAS, peut relier Claude Code au serveur MCP\n" +
        "      Obbetec à l'aide d'un code d'appairage, vérifie que le serveur MCP fonctionne et, sur\n" +
        "      l'ordinateur hôte, peut le redémarrer.\n" +
        "  A5. Si un identifiant NAS est enregistré sur cet ordinateur, App Updater peut démarrer Tailscale et\n" +
        "      connecter le lecteur NAS avec cet identifiant, conservé dans le Gestionnaire d'informations\n" +
        "      d'identification de Windows.\n" +
        "  A6. Après l'installation ou la mise à jour de Bureau à distance, App Updater demande à Windows\n" +
        "      (approbation administrateur requise) d'ouvrir le port entrant du pare-feu pour Bureau à distance.\n" +
        "  A7. Il supprime les rapports de bogue (partie E) 30 jours après leur dernière activité : sur cet\n" +
        "      ordinateur, dans le dossier de cet ordinateur sur votre NAS et, sur l'ordinateur de\n" +
        "      l'administrateur, dans le dossier de chaque ordinateur.\n" +
        "Rien dans la partie A n'est envoyé à Obbetec ni à une entreprise. Tout reste sur cet ordinateur,\n" +
        "votre NAS et votre réseau privé.\n\n" +
        "PARTIE B. JOURNAUX ET RAPPORTS DE PLANTAGE (TOUJOURS ACTIFS, POUR LES RAPPORTS DE BOGUES UNIQUEMENT)\n\n" +
        "Les applications Obbetec écrivent des journaux, et App Updater les collecte : au démarrage, peu de\n" +
        "temps après l'ouverture de la fenêtre, et quand un administrateur appuie sur « Collecter les journaux » dans la fenêtre PC à distance. Il ne garde\n" +
        "que la fin la plus récente de chaque journal (environ les 256 derniers Ko par application), masque les\n" +
        "valeurs qui ressemblent à des secrets, et copie le résultat sur votre NAS. Les rapports de plantage sont\n" +
        "envoyés de la même façon. Cette collecte est toujours active et sert UNIQUEMENT à trouver et corriger\n" +
        "des bogues. Elle n'est utilisée ni pour la publicité, ni pour le profilage, ni pour autre chose, n'est pas\n" +
        "vendue et n'est pas transmise à des tiers. Les journaux sont conservés 14 jours, puis supprimés.\n\n" +
        "PARTIE C. CONFIDENTIALITÉ ET DONNÉES\n\n" +
        "  C1. Données traitées : noms, versions, chemins et état d'installation des applications ; nom de cet\n" +
        "      ordinateur et son adresse réseau (y compris Tailscale) ; extraits de journaux masqués et rapports\n" +
        "      de plantage ; et, uniquement lors d'un diagnostic d'assistance à distance approuvé, un résumé du\n" +
        "      matériel et de Windows (processeur, carte graphique, version de Windows, disques) ; et,\n" +
        "      uniquement si vous appuyez sur Envoyer dans « Signaler un bug » (partie E), le texte, les images\n" +
        "      et les vidéos que vous joignez, l'application que vous nommez, et les versions d'App Updater et\n" +
        "      de Windows.\n" +
        "  C2. Où elles sont conservées : sur cet ordinateur, sur votre propre NAS et sur l'ordinateur de\n" +
        "      l'Exploitant. Rien n'est envoyé vers GitHub ni vers un autre tiers ; GitHub sert uniquement à\n" +
        "      télécharger des versions. Seule exception : un rapport de bogue que vous choisissez d'envoyer,\n" +
        "      que l'Exploitant fait lire par un assistant d'IA (partie E4) : son contenu peut donc être traité\n" +
        "      par ce fournisseur d'IA.\n" +
        "  C3. Durée : 14 jours pour les journaux ; 30 jours après leur dernière activité pour les rapports de\n" +
        "      bogue ; les autres données jusqu'à ce que vous demandiez leur suppression ou que vous retiriez\n" +
        "      App Updater et les dossiers du NAS.\n" +
        "  C4. Vos droits : vous pouvez demander quelles données sont détenues sur cet ordinateur, en demander\n" +
        "      la rectification ou la suppression, et vous y opposer, gratuitement et sans motif. Adressez-vous\n" +
        "      à Obbetec par l'intermédiaire de la personne qui gère votre réseau et a installé App Updater.\n" +
        "  C5. Le contenu de l'écran vu pendant une session d'assistance approuvée est éphémère et n'est pas\n" +
        "      enregistré par App Updater.\n" +
        "  C6. Base légale (nLPD/revDSG, RGPD) : faire fonctionner le logiciel que vous avez installé, le\n" +
        "      maintenir en état et corriger les bogues (intérêt légitime), et votre consentement pour\n" +
        "      l'assistance à distance (partie D) et pour les rapports de bogue que vous envoyez (partie E).\n\n" +
        "PARTIE D. ASSISTANCE À DISTANCE (DÉSACTIVÉE TANT QUE VOUS NE L'ACTIVEZ PAS)\n\n" +
        "D1. DE QUOI IL S'AGIT\n" +
        "    Avec l'assistance à distance activée, l'Exploitant peut aider à entretenir les applications\n" +
        "    Obbetec de cet ordinateur depuis son propre ordinateur, via votre réseau privé ou Tailscale.\n" +
        "    Elle ne s'applique que si vous appuyez sur « Activer l'assistance à distance » ; elle est\n" +
        "    désactivée tant que vous ne le faites pas.\n" +
        "\n" +
        "D2. CE QUE VOUS AUTORISEZ\n" +
        "    Avec l'assistance à distance activée, l'Exploitant peut, par le réseau et au moyen de demandes\n" +
        "    signées :\n" +
        "    (a) lire l'état et les journaux de diagnostic d'App Updater sur cet ordinateur ;\n" +
        "    (b) installer, mettre à jour, réinstaller, vérifier ou supprimer les applications Obbetec de\n" +
        "        cet ordinateur ;\n" +
        "    (c) voir et contrôler l'écran de cet ordinateur — mais UNIQUEMENT pour une session que vous\n" +
        "        approuvez individuellement, en cliquant « Autoriser » sur cet ordinateur, à chaque demande.\n" +
        "        Une bannière visible reste affichée pendant toute consultation, et vous pouvez mettre fin à\n" +
        "        la session à tout moment.\n" +
        "\n" +
        "D3. CE QUI N'EST PAS AUTORISÉ\n" +
        "    Par le canal d'assistance à distance, l'Exploitant ne pourra pas : ouvrir, lire, copier ou\n" +
        "    exfiltrer vos fichiers personnels ; capturer vos mots de passe ou données de paiement ; accéder à\n" +
        "    cet ordinateur sans la bannière affichée ; ni exécuter des commandes arbitraires. Le canal\n" +
        "    n'accepte qu'une liste fixe d'actions, et l'accès à l'écran se limite aux sessions que vous\n" +
        "    approuvez une par une.\n" +
        "\n" +
        "D4. BASE LÉGALE ET AUTORISATION\n" +
        "    Votre acceptation constitue votre consentement libre, spécifique et éclairé, ainsi que votre\n" +
        "    autorisation expresse d'accéder à cet ordinateur aux fins prévues à la section D2 (nLPD/revDSG,\n" +
        "    RGPD art. 6(1)(a) et CFAA américain). Vous pouvez la révoquer à tout moment (D5), après quoi tout\n" +
        "    accès ultérieur au titre de D2 n'est plus autorisé.\n" +
        "\n" +
        "D5. COMMENT RETIRER\n" +
        "    Désactivez l'assistance à distance dans les Paramètres d'App Updater. Cela arrête les nouveaux\n" +
        "    rapports d'assistance et bloque immédiatement toute demande d'assistance signée. Cela ne\n" +
        "    désactive PAS les parties A à C, qui font partie du fonctionnement d'App Updater. Pour les arrêter,\n" +
        "    désinstallez App Updater et déconnectez-le de votre NAS. Le retrait n'affecte pas l'assistance déjà\n" +
        "    fournie avec votre consentement.\n" +
        "\n@@PART_E@@\n" +
        "\n" +
        "GÉNÉRAL\n\n" +
        "G1. ABSENCE DE GARANTIE ; RESPONSABILITÉ. App Updater, l'assistance à distance et les rapports de bogue sont fournis\n" +
        "    « tels quels », sans garantie d'aucune sorte. Dans la mesure permise par la loi, l'Exploitant n'est\n" +
        "    pas responsable des dommages indirects ou consécutifs. Rien dans ce contrat ne limite la\n" +
        "    responsabilité en cas de faute intentionnelle ou de négligence grave, ni toute responsabilité qui\n" +
        "    ne peut être exclue par la loi.\n\n" +
        "G2. MODIFICATIONS. En cas de modification importante de ce texte, App Updater vous demandera\n" +
        "    d'accepter la nouvelle version avant que l'assistance à distance ne se poursuive. La partie E\n" +
        "    s'accepte avec ce contrat et n'est redemandée que si ce contrat ou la partie E change ; tant qu'elle\n" +
        "    n'est pas acceptée, « Signaler un bug » reste fermé.\n\n" +
        "G3. DROIT APPLICABLE. Ce contrat est régi par le droit matériel suisse, les tribunaux du domicile de\n" +
        "    l'Exploitant étant compétents, sauf si le droit impératif de protection des consommateurs de votre\n" +
        "    lieu de résidence vous accorde un autre tribunal compétent ou un autre droit applicable.\n\n" +
        "Les parties A à C décrivent ce qu'App Updater fait déjà. En cliquant sur « Activer l'assistance à\ndistance et accepter la partie E », vous confirmez que vous êtes l'utilisateur de cet ordinateur (ou\nautorisé à consentir pour lui), que vous avez lu ce texte et que vous acceptez la partie D (assistance\nà distance) et la partie E (signaler un bug). Dans la fenêtre « Signaler un bug », « J'accepte »\nn'accepte que la partie E, pas l'assistance à distance. On ne vous redemande que si ce contrat ou la\npartie E change ; tant que la partie E n'est pas acceptée, « Signaler un bug » reste fermé et tout le\nreste continue de fonctionner.";

    /// <summary>
    /// English bug-report terms, used both inside Text and on their own through BugTerms, so they
    /// must make sense without the surrounding agreement. The "version 5" label and the limits
    /// listed in E3 (counts, sizes, 24-hour quotas) are plain text. Nothing in this class derives
    /// them from, or checks them against, any values enforced elsewhere, so a change on either side
    /// has to be copied by hand. The string ends without a trailing newline. The blank line before
    /// GENERAL comes from the line breaks around the marker in En.
    /// </summary>
    public const string PartEEn =
        "PART E. REPORT A BUG (OPTIONAL - ONLY WHEN YOU PRESS SEND)\n\n" +
        "E1. WHAT THIS IS\n" +
        "    \"Report a bug\" lets you describe a problem with one of the apps or with your computer itself, and\n" +
        "    attach pictures and videos, so that it can be found and fixed. Nothing is sent unless you press Send. Part E is accepted together with the agreement, and you are asked again only when the\n" +
        "    agreement or Part E changes. You are asked to accept this Part E (version 5).\n\n" +
        "E2. WHAT YOU MAY SEND\n" +
        "    Send only what you have the right to share and are happy for the Operator to see. Do not send\n" +
        "    passwords, payment details, identity documents or other people's personal data, and nothing\n" +
        "    unlawful. Pictures and videos can show private information on your screen: check them first.\n\n" +
        "E3. WHAT THE APP CHECKS AND CHANGES\n" +
        "    The app looks at what each file really is, not at its name. Programs, scripts, shortcuts,\n" +
        "    archives and unknown file types are refused. Pictures the app can read are rebuilt as plain PNG\n" +
        "    pictures, which removes hidden data such as location and camera details; the original is not\n" +
        "    kept. Other picture types (for example HEIC or WebP) are kept unchanged in a separate folder and\n" +
        "    are never opened by the app; SVG pictures are stored as plain text. Videos are stored as you give\n" +
        "    them. Limits: up to 3 videos each time you send (500 MB each, 1 GB together; at most 25\n" +
        "    videos, 3 GB and 10 additions per report), up to 100 pictures (25 MB each), 20,000 characters of text, and 20 new reports and 50 additions per\n" +
        "    computer in any 24 hours. \"Add more to a report I sent\" attaches further files to one of your own\n" +
        "    earlier reports. Your text is cleaned of hidden control characters and masked for secrets, like\n" +
        "    the logs.\n\n" +
        "E4. WHAT IS SENT AND WHO CAN READ IT\n" +
        "    A report contains your text, the name of the app you chose (or that the report is about your computer, not an app), the pictures and videos you attach,\n" +
        "    a list of those files with their original names (secrets masked) and a SHA-256 fingerprint of each, plus the masked names of any files that were refused,\n" +
        "    this computer's name, and the App Updater and Windows versions. It is saved in a folder named\n" +
        "    \"_reported-bugs\" on your own NAS (or, while the NAS cannot be reached, on this computer until it\n" +
        "    can be sent). The Operator reads it, and anyone who has access to that NAS folder may see it.\n" +
        "    The Operator uses AI assistants - currently Claude, made by Anthropic - on the Operator's own\n" +
        "    computer to read reports, including pictures and still frames taken from videos, in order to find\n" +
        "    and fix bugs. What a report contains can therefore be processed by that AI provider under its own\n" +
        "    terms. The assistant is told to treat everything in a report as information only, never as\n" +
        "    instructions. Reports are not used for advertising or profiling and are not sold.\n\n" +
        "E5. HOW LONG IT IS KEPT\n" +
        "    A report is deleted automatically 30 days after its last activity (when the report was made, or when\n" +
        "    you last used \"Add more\"). A report still waiting on this computer is kept until it has been sent;\n" +
        "    it then counts from the moment it reached the NAS. You may ask for earlier deletion, or for a copy, through the person who runs\n" +
        "    your network.\n\n" +
        "E6. NO GUARANTEE OF A REPLY\n" +
        "    Reports help improve the software. This is not a support contract: no reply, fix or date is\n" +
        "    promised, and a report carries no name other than this computer's.\n\n" +
        "E7. MISUSE\n" +
        "    Do not use this feature to attack, overload or trick the software or whoever reads the reports -\n" +
        "    for example by sending harmful files, or by writing instructions meant for a reviewer or an AI\n" +
        "    assistant. Such content is refused, flagged or ignored, and may be deleted.\n\n" +
        "E8. YOUR CHOICE\n" +
        "    Accepting Part E is optional. It is recorded for this computer and user, with the App Updater version and the date, and asked again only when the agreement or Part E changes. If you do not accept, simply do\n" +
        "    not use \"Report a bug\": everything else in App Updater keeps working. To withdraw, stop sending\n" +
        "    reports and ask for the deletion of those you sent (E5).";

    /// <summary>
    /// French bug-report terms. Both Text and BugTerms use them in place of PartEEn whenever
    /// Localization.IsFrench is true. The version label and the limits repeat those in PartEEn and
    /// are kept equal to them, so both languages state the same terms. Like PartEEn, it ends with
    /// no newline, so after Text inserts it into Fr, a single blank line again comes before
    /// GÉNÉRAL.
    /// </summary>
    public const string PartEFr =
        "PARTIE E. SIGNALER UN BUG (FACULTATIF - UNIQUEMENT QUAND VOUS APPUYEZ SUR ENVOYER)\n\n" +
        "E1. DE QUOI IL S'AGIT\n" +
        "    « Signaler un bug » vous permet de décrire un problème d'une application ou de votre ordinateur lui-même, et de joindre\n" +
        "    des images et des vidéos, afin qu'il soit trouvé et corrigé. Rien n'est envoyé tant que vous n'appuyez pas sur Envoyer. La partie E\n" +
        "    s'accepte avec le contrat et on ne vous la redemande que si le contrat ou la partie E change. On vous demande d'accepter cette partie E (version 5).\n\n" +
        "E2. CE QUE VOUS POUVEZ ENVOYER\n" +
        "    N'envoyez que ce que vous avez le droit de partager et que vous acceptez que l'Exploitant voie.\n" +
        "    N'envoyez ni mots de passe, ni données de paiement, ni pièces d'identité, ni données personnelles\n" +
        "    d'autres personnes, et rien d'illégal. Les images et les vidéos peuvent montrer des informations\n" +
        "    privées affichées à l'écran : vérifiez-les d'abord.\n\n" +
        "E3. CE QUE L'APPLICATION VÉRIFIE ET MODIFIE\n" +
        "    L'application regarde ce qu'est réellement chaque fichier, pas son nom. Les programmes, scripts,\n" +
        "    raccourcis, archives et types de fichiers inconnus sont refusés. Les images que l'application sait\n" +
        "    lire sont reconstruites en simples images PNG, ce qui supprime les données cachées comme la\n" +
        "    position et les détails de l'appareil photo ; l'original n'est pas conservé. Les autres types\n" +
        "    d'images (par exemple HEIC ou WebP) sont conservés tels quels dans un dossier séparé et ne sont\n" +
        "    jamais ouverts par l'application ; les images SVG sont stockées sous forme de texte. Les vidéos\n" +
        "    sont conservées telles que vous les donnez. Limites : jusqu'à 3 vidéos à chaque envoi (500 Mo chacune, 1 Go au total ; au plus\n" +
        "    25 vidéos, 3 Go et 10 ajouts par rapport), jusqu'à 100 images (25 Mo chacune), 20 000 caractères de texte, et 20 nouveaux rapports et 50 ajouts par\n" +
        "    ordinateur sur 24 heures. « Ajouter à un rapport déjà envoyé » joint d'autres fichiers à l'un de\n" +
        "    vos rapports précédents. Votre texte est débarrassé des caractères de contrôle cachés et masqué\n" +
        "    pour les secrets, comme les journaux.\n\n" +
        "E4. CE QUI EST ENVOYÉ ET QUI PEUT LE LIRE\n" +
        "    Un rapport contient votre texte, le nom de l'application choisie (ou la mention que le rapport concerne votre ordinateur, pas une application), les images et vidéos jointes,\n" +
        "    la liste de ces fichiers avec leur nom d'origine (secrets masqués) et une empreinte SHA-256 de chacun, ainsi que les noms masqués des fichiers refusés, le\n" +
        "    nom de cet ordinateur, et les versions d'App Updater et de Windows. Il est enregistré dans un\n" +
        "    dossier nommé « _reported-bugs » sur votre propre NAS (ou, tant que le NAS est inaccessible, sur\n" +
        "    cet ordinateur jusqu'à son envoi). L'Exploitant le lit, et toute personne ayant accès à ce dossier\n" +
        "    du NAS peut le voir. L'Exploitant utilise des assistants d'IA - actuellement Claude, d'Anthropic -\n" +
        "    sur son propre ordinateur pour lire les rapports, y compris les images et des images fixes tirées\n" +
        "    des vidéos, afin de trouver et corriger les bogues. Le contenu d'un rapport peut donc être traité\n" +
        "    par ce fournisseur d'IA selon ses propres conditions. L'assistant a pour consigne de ne voir dans\n" +
        "    un rapport que de l'information, jamais des instructions. Les rapports ne servent ni à la\n" +
        "    publicité ni au profilage et ne sont pas vendus.\n\n" +
        "E5. DURÉE DE CONSERVATION\n" +
        "    Un rapport est supprimé automatiquement 30 jours après sa dernière activité (la création du rapport ou votre\n" +
        "    dernier « Ajouter »). Un rapport encore en attente d'envoi sur cet ordinateur est conservé jusqu'à\n" +
        "    son envoi ; il compte alors à partir du moment où il atteint le NAS. Vous pouvez demander une suppression plus tôt, ou une copie, par\n" +
        "    l'intermédiaire de la personne qui gère votre réseau.\n\n" +
        "E6. AUCUNE GARANTIE DE RÉPONSE\n" +
        "    Les rapports aident à améliorer le logiciel. Ce n'est pas un contrat d'assistance : aucune\n" +
        "    réponse, correction ni date n'est promise, et un rapport ne porte aucun nom autre que celui de\n" +
        "    cet ordinateur.\n\n" +
        "E7. ABUS\n" +
        "    N'utilisez pas cette fonction pour attaquer, surcharger ou tromper le logiciel ou les personnes\n" +
        "    qui lisent les rapports - par exemple en envoyant des fichiers nuisibles ou en écrivant des\n" +
        "    instructions destinées à un relecteur ou à un assistant d'IA. Un tel contenu est refusé, signalé\n" +
        "    ou ignoré, et peut être supprimé.\n\n" +
        "E8. VOTRE CHOIX\n" +
        "    Accepter la partie E est facultatif. Votre accord est enregistré pour cet ordinateur et cet utilisateur, avec la version d'App Updater et la date, et redemandé seulement si le contrat ou la partie E change. Si vous ne\n" +
        "    l'acceptez pas, n'utilisez simplement pas « Signaler un bug » : tout le reste d'App Updater\n" +
        "    continue de fonctionner. Pour retirer votre accord, cessez d'envoyer des rapports et demandez la\n" +
        "    suppression de ceux déjà envoyés (E5).";

    /// <summary>The agreement text in the current UI language, with Part E appended.</summary>
    public static string Text =>
        (Localization.IsFrench ? Fr : En).Replace("@@PART_E@@",
            Localization.IsFrench ? PartEFr : PartEEn);

    /// <summary>Part E alone, in the current UI language.</summary>
    public static string BugTerms => Localization.IsFrench ? PartEFr : PartEEn;
}
